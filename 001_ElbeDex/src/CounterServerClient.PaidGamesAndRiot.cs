/*
 * Synchronous HTTP wrappers that let the app talk to a central server about ping history, indoor
 * temperature averages, paid-game recommendations, and League of Legends and Valorant sessions,
 * replays and game data. Each method builds a request and passes a lambda that takes an HTTP
 * client to the class's shared Send helper, usually with a per-call timeout, then blocks on the
 * result with GetAwaiter().GetResult(). Some methods fail through EnsureSuccessStatusCode; others
 * read the error body and throw InvalidOperationException built by CreateServerErrorMessage. A
 * literal JSON null body is replaced by a fallback result whose success flag is false, so callers
 * never receive null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public NetworkPingHistorySnapshot LoadNetworkPingHistory(string targetHost, TimeSpan range)
    {
        // The range is turned into whole minutes, rounding up, and clamped to 1..10080, which is
        // seven days. For example, 90 seconds gives 1.5 minutes, which becomes 2. A zero or
        // negative range becomes 1.
        var rangeMinutes = Math.Clamp((int)Math.Ceiling(range.TotalMinutes), 1, 10080);
        var request = new NetworkPingHistoryRequest(targetHost ?? string.Empty, rangeMinutes);
        using var response = Send(
            client => client.PostAsJsonAsync("api/network/ping/history", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // The fallback is used only when the body deserializes to null. An empty or malformed body
        // makes ReadFromJsonAsync throw instead. The fallback timestamp uses the invariant-culture
        // round-trip "O" format, so it parses the same way in any locale.
        return response.Content.ReadFromJsonAsync<NetworkPingHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new NetworkPingHistorySnapshot(false, "DB server returned an empty ping history response.", targetHost ?? string.Empty, Array.Empty<NetworkPingHistoryEntry>(), DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    }

    public IReadOnlyList<IndoorAverageTemperatureSensorOption> LoadIndoorAverageTemperatureSensorOptions()
    {
        // Uses an 8-second timeout and allows alternate endpoints, as the other reads here do.
        // Non-success statuses surface as HttpRequestException from EnsureSuccessStatusCode.
        using var response = Send(
            client => client.GetAsync("api/iot/indoor-average/sensors").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // The collection expression gives an empty list when the server sends JSON null.
        return response.Content.ReadFromJsonAsync<List<IndoorAverageTemperatureSensorOption>>(SerializerOptions).GetAwaiter().GetResult()
               ?? [];
    }

    public IndoorAverageTemperatureSnapshot LoadIndoorAverageTemperature(
        string widgetId,
        IReadOnlyList<string> sensorDeviceIds,
        bool forceRefresh = false)
    {
        // A null widget id or a null sensor list is replaced with an empty value, so the
        // serialized request never carries null for them.
        var request = new IndoorAverageTemperatureLatestRequest(
            widgetId ?? string.Empty,
            sensorDeviceIds ?? Array.Empty<string>(),
            forceRefresh);
        using var response = Send(
            client => client.PostAsJsonAsync("api/iot/indoor-average/latest", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // The fallback carries placeholder display text, uses the number of requested sensors (0
        // when the list is null) as the expected count and 0 as the counted value, and sets the
        // "EMPTY_RESPONSE" code so callers can tell this case apart from a real server result.
        return response.Content.ReadFromJsonAsync<IndoorAverageTemperatureSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new IndoorAverageTemperatureSnapshot(
                   false,
                   "DB server returned an empty indoor average response.",
                   null,
                   null,
                   "--.-°C",
                   "습도 --%",
                   sensorDeviceIds?.Count ?? 0,
                   0,
                   Array.Empty<IndoorTemperatureSensorAverageInput>(),
                   DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                  false,
                  "EMPTY_RESPONSE");
    }

    public CentralPaidGameRecommendationCatalogSnapshot LoadCentralPaidGameRecommendationCatalog(string? companyId = null)
    {
        // The id is trimmed before escaping, so a null or whitespace-only id becomes empty and the
        // query parameter is left out. A non-empty trimmed id always escapes to a non-empty
        // string, so the check below gives the same result as testing the raw id.
        var encodedCompanyId = Uri.EscapeDataString((companyId ?? string.Empty).Trim());
        var path = string.IsNullOrWhiteSpace(encodedCompanyId)
            ? "api/central-store/paid-game-recommendations"
            : $"api/central-store/paid-game-recommendations?companyId={encodedCompanyId}";
        // No timeout is passed here, so this call uses Send's default timeout rather than a
        // per-call value.
        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
                   .ReadFromJsonAsync<CentralPaidGameRecommendationCatalogSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new CentralPaidGameRecommendationCatalogSnapshot(
                   Array.Empty<CentralPaidGameCompanySnapshot>(),
                   Array.Empty<CentralPaidGameRecommendationSnapshot>(),
                   string.Empty,
                   DateTime.UtcNow.ToString("O"));
    }

    public CentralPaidGameCompanyIconDownloadResult DownloadCentralPaidGameCompanyIcon(string companyId)
    {
        var encodedCompanyId = Uri.EscapeDataString((companyId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync($"api/central-store/paid-game-companies/{encodedCompanyId}/icon").GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        // A 404 is treated as "no icon" and returned as a result with Success false and empty
        // fields. Any other failure status still throws from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new CentralPaidGameCompanyIconDownloadResult(false, string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        }

        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The media type falls back to image/png when the server sends no Content-Type.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
        // The encoded FileNameStar is preferred, then the plain FileName with quotes trimmed. If
        // neither is present, the name is built from the raw companyId argument, not trimmed or
        // escaped, plus ".png". A null id gives ".png".
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                      ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                      ?? $"{companyId}.png";
        // Last-Modified is converted to UTC and formatted as an "O" string. It stays empty when
        // the header is absent.
        var updatedAt = response.Content.Headers.LastModified?.UtcDateTime.ToString("O") ?? string.Empty;
        return new CentralPaidGameCompanyIconDownloadResult(true, fileName, contentType, updatedAt, bytes);
    }

    public CentralPaidGameRecommendationThumbnailDownloadResult DownloadCentralPaidGameRecommendationThumbnail(string recommendationId)
    {
        var encodedRecommendationId = Uri.EscapeDataString((recommendationId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync($"api/central-store/paid-game-recommendations/{encodedRecommendationId}/thumbnail").GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        // This mirrors the icon download: a 404 means the recommendation has no thumbnail and
        // returns an empty failure result rather than throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new CentralPaidGameRecommendationThumbnailDownloadResult(
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                Array.Empty<byte>());
        }

        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
        // The file-name choice follows the same order as the icon download, ending with the raw
        // recommendationId plus ".png".
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                      ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                      ?? $"{recommendationId}.png";
        var updatedAt = response.Content.Headers.LastModified?.UtcDateTime.ToString("O") ?? string.Empty;
        return new CentralPaidGameRecommendationThumbnailDownloadResult(
            true,
            fileName,
            contentType,
            updatedAt,
            bytes);
    }

    public CentralPaidGameRegistrationRequestResult SubmitCentralPaidGameRegistrationRequest(CentralPaidGameRegistrationSubmitRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/central-store/paid-game-registration-requests", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);

        // The error body is read before throwing, so the exception message carries both the HTTP
        // status code and the server's explanation.
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"유료게임 등록 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<CentralPaidGameRegistrationRequestResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new CentralPaidGameRegistrationRequestResult(false, "DB 서버가 유료게임 등록 요청 결과를 반환하지 않았습니다.", null);
    }

    public CentralRiotLeagueGameSessionSyncResult SubmitRiotLeagueGameSession(RiotLeagueGameSessionSubmitRequest request)
    {
        // Session submission uses an 8-second timeout and does not pass allowAlternateEndpoints,
        // unlike the load and save calls in this class.
        using var response = Send(
            client => client.PostAsJsonAsync("api/riot/league/sessions", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(8));

        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 세션 전송이 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<CentralRiotLeagueGameSessionSyncResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new CentralRiotLeagueGameSessionSyncResult(false, "DB 서버가 Riot 세션 전송 결과를 반환하지 않았습니다.", request.SessionId, string.Empty, "failed", null);
    }

    public RiotLeagueReplayUploadResult UploadRiotLeagueReplayFile(
        RiotLeagueGameSessionSubmitRequest request,
        string replayFilePath)
    {
        // Invalid input is reported as a failed result without touching the network. A missing
        // session id is checked first because it is needed for the upload URL and for the file
        // name.
        if (request is null || string.IsNullOrWhiteSpace(request.SessionId))
        {
            return new RiotLeagueReplayUploadResult(false, "SessionId is required.", string.Empty, string.Empty, string.Empty, 0, string.Empty, null);
        }

        if (string.IsNullOrWhiteSpace(replayFilePath) || !File.Exists(replayFilePath))
        {
            return new RiotLeagueReplayUploadResult(false, "Replay file was not found.", request.SessionId, string.Empty, string.Empty, 0, string.Empty, null);
        }

        // Sharing ReadWrite and Delete lets another process keep writing to or remove the replay
        // while it is streamed. The 81920-byte buffer and the SequentialScan hint suit a single
        // front-to-back read.
        using var stream = new FileStream(
            replayFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 81920,
            FileOptions.SequentialScan);
        // Disposing the multipart content also disposes the parts added to it, including the
        // StreamContent. Both usings are declared after the stream, so they are disposed before
        // it.
        using var content = new MultipartFormDataContent();
        // The server receives the request's ReplayPath when it is set, otherwise the local file
        // path. Missing metadata and hash are sent as empty strings rather than left out.
        content.Add(new StringContent(request.ReplayPath ?? replayFilePath), "replayPath");
        content.Add(new StringContent(request.ReplayMetadataJson ?? string.Empty), "replayMetadataJson");
        content.Add(new StringContent(request.ReplayContentHash ?? string.Empty), "replayContentHash");
        // A negative size is sent as 0. Invariant culture keeps the number free of locale-specific
        // digits or separators.
        content.Add(new StringContent(Math.Max(0, request.ReplaySizeBytes).ToString(System.Globalization.CultureInfo.InvariantCulture)), "replaySizeBytes");

        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
        // The name given to the file part comes from the request's ReplayFileName when it is
        // non-blank, otherwise from the local file name, and is then passed through
        // NormalizeReplayFileName with the session id.
        var fileName = RiotLeagueReplayFileStore.NormalizeReplayFileName(
            string.IsNullOrWhiteSpace(request.ReplayFileName) ? Path.GetFileName(replayFilePath) : request.ReplayFileName,
            request.SessionId);
        content.Add(streamContent, "replay", fileName);

        var encodedSessionId = Uri.EscapeDataString(request.SessionId);
        // Uploads get a two-minute timeout because the whole replay file is sent in the body. The
        // session id is escaped because it becomes a URL path segment.
        using var response = Send(
            client => client.PostAsync($"api/riot/league/sessions/{encodedSessionId}/replay", content).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(2));

        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 리플레이 업로드가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<RiotLeagueReplayUploadResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new RiotLeagueReplayUploadResult(false, "DB 서버가 Riot 리플레이 업로드 결과를 반환하지 않았습니다.", request.SessionId, fileName, string.Empty, 0, string.Empty, null);
    }

    public void DownloadRiotLeagueReplayFile(
        string sessionId,
        string destinationPath,
        Action<long, long?>? progressChanged = null)
    {
        // The id is normalized to at most 120 characters with an empty default. A blank result
        // fails with ArgumentException before any directory is created or request is sent.
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120, string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            throw new ArgumentException("Riot League session id is required.", nameof(sessionId));
        }

        // GetDirectoryName yields null or empty for a bare file name, so no directory is created
        // in that case. Directories are created before the request, so they remain even if the
        // download later fails.
        var directoryPath = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var encodedSessionId = Uri.EscapeDataString(normalizedSessionId);
        // ResponseHeadersRead returns as soon as the headers arrive, so the replay body is not
        // buffered in memory. It is streamed to disk by CopyResponseContentToFile, which receives
        // the optional progress callback.
        using var response = Send(
            client => client.GetAsync(
                $"api/riot/league/sessions/{encodedSessionId}/replay",
                HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(2));

        // The status is checked before the body is read, so an error response is turned into an
        // exception and no destination file is written.
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 리플레이 다운로드가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        CopyResponseContentToFile(response.Content, destinationPath, progressChanged);
    }

    public RiotLeagueGameDataSyncResult SaveRiotLeagueGameData(RiotLeagueGameDataSnapshot snapshot)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/riot/league/game-data", snapshot, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        // A failed save throws with the server's error detail. A null body instead becomes a
        // failed result that carries the snapshot's DataId and SessionId.
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 게임 데이터 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<RiotLeagueGameDataSyncResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new RiotLeagueGameDataSyncResult(false, "DB 서버가 Riot 게임 데이터 저장 결과를 반환하지 않았습니다.", snapshot.DataId, snapshot.SessionId);
    }

    public IReadOnlyList<RiotLeagueGameDataSnapshot> LoadRiotLeagueGameData(
        int maxCount = 500,
        string userName = "")
    {
        // The count is clamped to 1..2000. For example, 0 becomes 1 and 5000 becomes 2000. A
        // non-blank user name is trimmed, escaped and added as a second query parameter.
        var limit = Math.Clamp(maxCount, 1, 2000);
        var userNameQuery = string.IsNullOrWhiteSpace(userName)
            ? string.Empty
            : "&userName=" + Uri.EscapeDataString(userName.Trim());
        using var response = Send(
            client => client.GetAsync($"api/riot/league/game-data?maxCount={limit}{userNameQuery}").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        // Lists are read with GameSummaryResponseOptions rather than SerializerOptions, the
        // options used for the write requests here.
        return response.Content
                   .ReadFromJsonAsync<List<RiotLeagueGameDataSnapshot>>(GameSummaryResponseOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? [];
    }

    public RiotLeagueGameDataPageSnapshot LoadRiotLeagueGameDataPage(
        int page = 1,
        int pageSize = 50,
        bool includeUnverified = false)
    {
        // Page is clamped to 1..100000 and page size to 1..200 before the query is built.
        // includeUnverified is added to the query only when it is true.
        var normalizedPage = Math.Clamp(page, 1, 100000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        using var response = Send(
            client => client.GetAsync(
                $"api/riot/league/game-data?page={normalizedPage}&pageSize={normalizedPageSize}" +
                (includeUnverified ? "&includeUnverified=true" : string.Empty)).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 리그오브레전드 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        // The body is read once as a string so it can be parsed twice: first as a page object,
        // then as a bare array.
        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try
        {
            // If the server returns a bare JSON array, deserializing it as a page object throws
            // JsonException. That exception is swallowed so the array parse below can handle the
            // body.
            var pageSnapshot = JsonSerializer.Deserialize<RiotLeagueGameDataPageSnapshot>(body, GameSummaryResponseOptions);
            if (pageSnapshot is not null)
            {
                // The returned page is normalized: null Items become empty, a negative TotalCount
                // becomes 0, and Page and PageSize are clamped to the same ranges as the request.
                // For example, a server PageSize of 500 becomes 200.
                return pageSnapshot with
                {
                    Items = pageSnapshot.Items ?? Array.Empty<RiotLeagueGameDataSnapshot>(),
                    TotalCount = Math.Max(0, pageSnapshot.TotalCount),
                    Page = Math.Clamp(pageSnapshot.Page, 1, 100000),
                    PageSize = Math.Clamp(pageSnapshot.PageSize, 1, 200)
                };
            }
        }
        catch (JsonException)
        {
        }

        // This parse is not inside the try, so a body that is neither a page object nor an array
        // throws JsonException to the caller. A JSON null body gives an empty list here.
        var fallbackItems = JsonSerializer.Deserialize<List<RiotLeagueGameDataSnapshot>>(body, GameSummaryResponseOptions) ?? [];
        // In the array fallback, TotalCount is the number of items received and the page values
        // echo the request. For example, 30 items for page 3 give TotalCount 30 and Page 3.
        return new RiotLeagueGameDataPageSnapshot(fallbackItems, fallbackItems.Count, normalizedPage, normalizedPageSize);
    }

    public CentralRiotValorantGameSessionSyncResult SubmitRiotValorantGameSession(RiotValorantGameSessionSubmitRequest request)
    {
        // The Valorant session submit mirrors the League one: an 8-second timeout, no alternate
        // endpoints, and an exception carrying the server detail on failure.
        using var response = Send(
            client => client.PostAsJsonAsync("api/riot/valorant/sessions", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(8));

        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 발로란트 세션 전송이 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<CentralRiotValorantGameSessionSyncResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new CentralRiotValorantGameSessionSyncResult(false, "DB 서버가 Riot 발로란트 세션 전송 결과를 반환하지 않았습니다.", request.SessionId, string.Empty, "failed", null);
    }

    public RiotValorantGameDataSyncResult SaveRiotValorantGameData(RiotValorantGameDataSnapshot snapshot)
    {
        // The Valorant save behaves like the League save, including a fallback that keeps DataId
        // and SessionId when the body is null.
        using var response = Send(
            client => client.PostAsJsonAsync("api/riot/valorant/game-data", snapshot, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 발로란트 게임 데이터 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<RiotValorantGameDataSyncResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new RiotValorantGameDataSyncResult(false, "DB 서버가 Riot 발로란트 게임 데이터 저장 결과를 반환하지 않았습니다.", snapshot.DataId, snapshot.SessionId);
    }

    public IReadOnlyList<RiotValorantGameDataSnapshot> LoadRiotValorantGameData(
        int maxCount = 500,
        string userName = "")
    {
        // Uses the same 1..2000 clamp and optional trimmed user-name filter as the League list
        // load.
        var limit = Math.Clamp(maxCount, 1, 2000);
        var userNameQuery = string.IsNullOrWhiteSpace(userName)
            ? string.Empty
            : "&userName=" + Uri.EscapeDataString(userName.Trim());
        using var response = Send(
            client => client.GetAsync($"api/riot/valorant/game-data?maxCount={limit}{userNameQuery}").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 발로란트 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        return response.Content
                   .ReadFromJsonAsync<List<RiotValorantGameDataSnapshot>>(GameSummaryResponseOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? [];
    }

    public RiotValorantGameDataPageSnapshot LoadRiotValorantGameDataPage(
        int page = 1,
        int pageSize = 50,
        bool includeUnverified = false)
    {
        // The Valorant paged load follows the League version step for step, with the same clamps
        // and the same optional includeUnverified flag.
        var normalizedPage = Math.Clamp(page, 1, 100000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        using var response = Send(
            client => client.GetAsync(
                $"api/riot/valorant/game-data?page={normalizedPage}&pageSize={normalizedPageSize}" +
                (includeUnverified ? "&includeUnverified=true" : string.Empty)).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Riot 발로란트 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", detail));
        }

        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try
        {
            // As with League, a bare array body throws here and is handled by the list parse
            // below.
            var pageSnapshot = JsonSerializer.Deserialize<RiotValorantGameDataPageSnapshot>(body, GameSummaryResponseOptions);
            if (pageSnapshot is not null)
            {
                // The page is normalized with the same Items, TotalCount, Page and PageSize rules
                // as the League page.
                return pageSnapshot with
                {
                    Items = pageSnapshot.Items ?? Array.Empty<RiotValorantGameDataSnapshot>(),
                    TotalCount = Math.Max(0, pageSnapshot.TotalCount),
                    Page = Math.Clamp(pageSnapshot.Page, 1, 100000),
                    PageSize = Math.Clamp(pageSnapshot.PageSize, 1, 200)
                };
            }
        }
        catch (JsonException)
        {
        }

        // If the body was not a page object, it is read as a list. The total is the item count and
        // the page values come from the request.
        var fallbackItems = JsonSerializer.Deserialize<List<RiotValorantGameDataSnapshot>>(body, GameSummaryResponseOptions) ?? [];
        return new RiotValorantGameDataPageSnapshot(fallbackItems, fallbackItems.Count, normalizedPage, normalizedPageSize);
    }
}
