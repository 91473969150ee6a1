/*
 * Sends store-scoped requests from a local store to the central server and turns the replies into
 * result records. It covers game registration and session submission, match-data lookup and
 * acknowledgement, replay and backup uploads, backup status and download, and remote-update
 * polling and reporting. Most methods follow the same path: stop early when integration is
 * disabled, resolve the store identity and a token, escape identifiers into a URL under
 * api/stores/{id}/, call Send with a timeout and that token, then deserialize the JSON reply.
 * Every network call blocks through GetAwaiter().GetResult(), so each public method blocks its
 * caller until the exchange ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Files a paid-game registration request for this store. A registration is performed before
    /// the token is resolved, and the same order is used by every session-style method below.
    /// </summary>
    public CentralPaidGameRegistrationRequestResult SubmitPaidGameRegistrationRequest(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        CentralPaidGameRegistrationSubmitRequest request)
    {
        // When integration is off, a failure result is returned and no request is sent.
        if (!IsEnabled)
        {
            return new CentralPaidGameRegistrationRequestResult(false, "Central server integration is disabled.", null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        // The URL segment prefers the profile's StoreId and falls back to the registered store's
        // id. The request body below always carries the registered store's id instead.
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        // Copies the caller's record. StoreId is always replaced, while StoreName and the endpoint
        // keep the caller's values unless they are null or whitespace.
        var normalizedRequest = request with
        {
            StoreId = store.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? store.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint) ? store.CounterServerEndpoint : request.CounterServerEndpoint
        };

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/stores/{encodedStoreId}/paid-game-registration-requests",
            normalizedRequest,
            SerializerOptions).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        // A non-2xx status throws HttpRequestException here, so only successful replies reach
        // deserialization.
        response.EnsureSuccessStatusCode();
        // A body that deserializes to null, such as the JSON literal null, becomes a failure
        // result instead of a null return.
        return response.Content.ReadFromJsonAsync<CentralPaidGameRegistrationRequestResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralPaidGameRegistrationRequestResult(false, "The central server did not return a registration request result.", null);
    }

    /// <summary>
    /// Wraps a game session in a request carrying the store's id, name and endpoint, then posts it.
    /// The returned sync result echoes the session id.
    /// </summary>
    public CentralRiotLeagueGameSessionSyncResult SubmitRiotLeagueGameSession(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        RiotLeagueGameSessionSubmitRequest session)
    {
        if (!IsEnabled)
        {
            // The failure result carries the session id, an empty match id and the status text
            // "failed", the same shape used for the null-body fallback.
            return new CentralRiotLeagueGameSessionSyncResult(false, "Central server integration is disabled.", session.SessionId, string.Empty, "failed", null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        // The endpoint argument wins over the registered store's endpoint unless it is null or
        // whitespace.
        var request = new CentralRiotLeagueGameSessionSubmitRequest(
            store.StoreId,
            store.StoreName,
            string.IsNullOrWhiteSpace(counterServerEndpoint) ? store.CounterServerEndpoint : counterServerEndpoint,
            session);

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/stores/{encodedStoreId}/riot/league/sessions",
            request,
            SerializerOptions).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralRiotLeagueGameSessionSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralRiotLeagueGameSessionSyncResult(false, "The central server did not return a Riot session result.", session.SessionId, string.Empty, "failed", null);
    }

    /// <summary>
    /// Looks up match data for a match id through a GET request; sessionId is optional and only
    /// added as a query parameter when present.
    /// </summary>
    public CentralRiotLeagueGameSessionSyncResult LoadRiotLeagueGameDataByMatchId(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        string riotMatchId,
        string sessionId = "")
    {
        if (!IsEnabled)
        {
            return new CentralRiotLeagueGameSessionSyncResult(false, "Central server integration is disabled.", sessionId, riotMatchId, "failed", null);
        }

        // The match id is checked after the enabled check, so a disabled client reports "disabled"
        // even for an empty id.
        if (string.IsNullOrWhiteSpace(riotMatchId))
        {
            return new CentralRiotLeagueGameSessionSyncResult(false, "RiotMatchId is required.", sessionId, string.Empty, "failed", null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        var encodedMatchId = Uri.EscapeDataString(riotMatchId);
        var path = $"api/stores/{encodedStoreId}/riot/league/game-data/matches/{encodedMatchId}";
        // For example, sessionId "a b" is escaped to "a%20b" and the path becomes
        // .../matches/{id}?sessionId=a%20b. With an empty sessionId no query string is added.
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            path += $"?sessionId={Uri.EscapeDataString(sessionId)}";
        }

        using var response = Send(client => client.GetAsync(path).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralRiotLeagueGameSessionSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralRiotLeagueGameSessionSyncResult(false, "The central server did not return a Riot match lookup result.", sessionId, riotMatchId, "failed", null);
    }

    /// <summary>
    /// Posts a match-data snapshot back to the server under game-data/synced, filling in store
    /// details first, and returns the server's acknowledgement.
    /// </summary>
    public RiotLeagueGameDataSyncResult AcknowledgeRiotLeagueGameDataSaved(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        RiotLeagueGameDataSnapshot snapshot)
    {
        if (!IsEnabled)
        {
            // The failure result echoes the snapshot's DataId and SessionId so callers can match
            // it to the snapshot they passed in.
            return new RiotLeagueGameDataSyncResult(false, "Central server integration is disabled.", snapshot.DataId, snapshot.SessionId);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        // Same filling rule as the registration request: StoreId is forced to the registered
        // store, and the other two fields are filled only when blank.
        var request = snapshot with
        {
            StoreId = store.StoreId,
            StoreName = string.IsNullOrWhiteSpace(snapshot.StoreName) ? store.StoreName : snapshot.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(snapshot.CounterServerEndpoint) ? store.CounterServerEndpoint : snapshot.CounterServerEndpoint
        };

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/stores/{encodedStoreId}/riot/league/game-data/synced",
            request,
            SerializerOptions).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<RiotLeagueGameDataSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new RiotLeagueGameDataSyncResult(false, "The central server did not return a Riot game data sync acknowledgement result.", snapshot.DataId, snapshot.SessionId);
    }

    /// <summary>Uploads a local backup zip to the central server cloud archive (store-scoped).</summary>
    public CloudBackupUploadResult UploadCloudBackup(
        LocalServerConnectionProfile localServerProfile,
        string kind,
        string archiveFilePath,
        string contentHash,
        IProgress<long>? uploadedBytes = null,
        CancellationToken cancellationToken = default)
    {
        // All early exits return a failure result with a null third field and zero as the last
        // field, and none of them sends a request.
        if (!IsEnabled)
        {
            return new CloudBackupUploadResult(false, "중앙서버 연동이 꺼져 있어 클라우드 백업을 올릴 수 없습니다.", null, 0);
        }

        if (string.IsNullOrWhiteSpace(archiveFilePath) || !File.Exists(archiveFilePath))
        {
            return new CloudBackupUploadResult(false, "업로드할 백업 파일을 찾을 수 없습니다.", null, 0);
        }

        // Unlike the session methods, no store registration happens here. The store id must
        // already be in the profile, or the upload is refused below.
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = _profile.StoreId;
        if (string.IsNullOrWhiteSpace(storeIdentity))
        {
            return new CloudBackupUploadResult(false, "매장 정보(StoreId)가 없어 클라우드 백업을 올릴 수 없습니다.", null, 0);
        }

        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        // The kind passes through CloudBackupKinds.Normalize before escaping, so the URL segment
        // is the normalized form and not the raw argument.
        var encodedKind = Uri.EscapeDataString(CloudBackupKinds.Normalize(kind));
        var fileName = Path.GetFileName(archiveFilePath);

        // The file stream and multipart content are created inside the delegate. Each time Send
        // invokes it, the archive is read from its first byte.
        using var response = Send(client =>
        {
            using var fileStream = new FileStream(
                archiveFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan);
            // Wraps the file stream so that bytes read for the upload are reported to
            // uploadedBytes; the wrapper's other arguments are passed through as given.
            using var progressStream = new ProgressReportingStream(fileStream, uploadedBytes, 262144L, true);
            using var content = new MultipartFormDataContent();
            // A null hash is sent as an empty form field, so the contentHash part is always
            // present.
            content.Add(new StringContent(contentHash ?? string.Empty), "contentHash");
            var streamContent = new StreamContent(progressStream, bufferSize: 81920);
            streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            // The archive goes in a part named "backup" with the local file name and an
            // application/zip content type.
            content.Add(streamContent, "backup", fileName);
            return client.PostAsync(
                $"api/stores/{encodedStoreId}/cloud-backups/{encodedKind}",
                content,
                cancellationToken).GetAwaiter().GetResult();
        }, TimeSpan.FromMinutes(180), retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);

        // The body is read before the status is checked. A structured result from the server is
        // returned even on an error status, so the server's own message reaches the caller.
        var responseBody = ReadResponseBodySafely(response);
        var parsedResult = TryParseCloudBackupUploadResult(responseBody);
        if (parsedResult is not null)
        {
            return parsedResult;
        }

        // A 2xx reply without a parseable result still counts as a failed upload, since there is
        // nothing to confirm the archive was stored.
        if (response.IsSuccessStatusCode)
        {
            return new CloudBackupUploadResult(false, "중앙서버가 업로드 결과를 돌려주지 않았습니다.", null, 0);
        }

        return new CloudBackupUploadResult(false, DescribeCloudBackupUploadFailure(response, responseBody), null, 0);
    }

    /// <summary>
    /// Returns the response body as text, or an empty string if reading it throws for any reason,
    /// so failure reporting can go on without a body.
    /// </summary>
    private static string ReadResponseBodySafely(HttpResponseMessage response)
    {
        try
        {
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns a result only for a JSON object with a "success" or "Success" property. Empty
    /// bodies, other JSON shapes and malformed JSON all return null, which sends the caller to its
    /// fallbacks.
    /// </summary>
    private static CloudBackupUploadResult? TryParseCloudBackupUploadResult(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // The property check keeps unrelated JSON error bodies, such as {"error":"x"}, from
            // being deserialized into a result with default values.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                (!document.RootElement.TryGetProperty("success", out _) &&
                 !document.RootElement.TryGetProperty("Success", out _)))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<CloudBackupUploadResult>(responseBody, SerializerOptions);
            // A null Message is replaced with an empty string, so callers can read the message
            // without a null check.
            return parsed is null ? null : parsed with { Message = parsed.Message ?? string.Empty };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a one-line failure text from the status and body. A server-supplied message wins, and
    /// otherwise a compacted, length-capped copy of the body is used.
    /// </summary>
    private static string DescribeCloudBackupUploadFailure(HttpResponseMessage response, string responseBody)
    {
        // Trim removes the trailing space when ReasonPhrase is null, so a 500 with no phrase
        // yields "500" and not "500 ".
        var statusLine = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
        var serverMessage = ExtractServerErrorMessage(responseBody);
        if (!string.IsNullOrWhiteSpace(serverMessage))
        {
            return $"중앙서버 응답 {statusLine}: {serverMessage}";
        }

        // Splitting on a null separator splits on whitespace, and RemoveEmptyEntries drops the
        // runs, so "a\n   b" collapses to "a b".
        var compactBody = string.Join(' ', (responseBody ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Bodies over 240 characters are cut to their first 240 and end with an ellipsis, giving
        // at most 241 characters.
        if (compactBody.Length > 240)
        {
            compactBody = compactBody[..240] + "…";
        }

        return string.IsNullOrWhiteSpace(compactBody)
            ? $"중앙서버 오류 응답 {statusLine} (본문 없음)"
            : $"중앙서버 오류 응답 {statusLine}: {compactBody}";
    }

    /// <summary>
    /// Fetches this store's pending remote-update request. A null result means there is no request,
    /// and the out flag separates "none pending" from "endpoint not available".
    /// </summary>
    public StoreRemoteUpdateRequestSnapshot? LoadStoreRemoteUpdateRequest(
        LocalServerConnectionProfile localServerProfile,
        out bool supported)
    {
        // The flag is set to true first, so every return path, including the early ones, assigns
        // it.
        supported = true;
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        // The token is resolved before this check, but no request is sent when integration is off,
        // the store id is blank or no token was found.
        if (!IsEnabled || string.IsNullOrWhiteSpace(_profile.StoreId) || string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var encodedStoreId = Uri.EscapeDataString(_profile.StoreId);
        using var response = Send(client => client.GetAsync($"api/stores/{encodedStoreId}/update-request").GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        // A 404 is read as the server not offering the update endpoint. It sets supported to false
        // instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            supported = false;
            return null;
        }

        // A 204 means no request is pending. It returns null while leaving supported true.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // The deserialized snapshot, which may be null, is passed through
        // StoreRemoteUpdates.NormalizeRequest before it is returned.
        return StoreRemoteUpdates.NormalizeRequest(
            response.Content.ReadFromJsonAsync<StoreRemoteUpdateRequestSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Reports the progress of a remote update request. The returned Active flag tells the caller
    /// whether the request is still live on the server.
    /// </summary>
    public StoreRemoteUpdateReportResult ReportStoreRemoteUpdate(
        LocalServerConnectionProfile localServerProfile,
        string requestId,
        StoreRemoteUpdateReport report)
    {
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var normalizedRequestId = StoreRemoteUpdates.NormalizeRequestId(requestId);
        // If any precondition fails, including a request id that normalizes to empty, Active: true
        // is returned without contacting the server.
        if (!IsEnabled || string.IsNullOrWhiteSpace(_profile.StoreId) || string.IsNullOrWhiteSpace(token) || normalizedRequestId.Length == 0)
        {
            // Returning Active: true here lets the caller keep its current update state, since
            // nothing was learned from the server.
            return new StoreRemoteUpdateReportResult(Active: true);
        }

        // The URL uses the normalized request id, not the raw argument.
        var encodedStoreId = Uri.EscapeDataString(_profile.StoreId);
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/update-request/{normalizedRequestId}/report", report, SerializerOptions).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: token);
        // A 409 or 410 is treated as the server having dropped or closed the request, so Active:
        // false is returned instead of throwing.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Gone)
        {
            return new StoreRemoteUpdateReportResult(Active: false);
        }

        response.EnsureSuccessStatusCode();
        // A null body keeps the request active by default.
        return response.Content.ReadFromJsonAsync<StoreRemoteUpdateReportResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new StoreRemoteUpdateReportResult(Active: true);
    }

    /// <summary>
    /// Fetches the store's cloud backup listing. It sends the request even when integration is off
    /// and throws if the reply is an error or deserializes to null.
    /// </summary>
    public CloudBackupStoreStatusSnapshot LoadCloudBackupStatus(LocalServerConnectionProfile localServerProfile)
    {
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(_profile.StoreId ?? string.Empty);
        using var response = Send(client => client.GetAsync($"api/stores/{encodedStoreId}/cloud-backups").GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CloudBackupStoreStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("중앙서버가 클라우드 백업 현황을 돌려주지 않았습니다.");
    }

    /// <summary>
    /// Streams one backup entry to destinationFilePath. The data is written to a ".partial" file,
    /// checked against the entry's SHA-256 hash, then moved into place, and the entry is returned
    /// unchanged.
    /// </summary>
    public CloudBackupEntrySnapshot DownloadCloudBackup(
        LocalServerConnectionProfile localServerProfile,
        CloudBackupEntrySnapshot entry,
        string destinationFilePath,
        IProgress<long>? downloadedBytes = null)
    {
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(_profile.StoreId ?? string.Empty);
        var encodedEntryId = Uri.EscapeDataString(entry.EntryId ?? string.Empty);
        // ResponseHeadersRead returns once the headers arrive, so the archive is streamed to disk
        // below and not buffered in memory first.
        using var response = Send(client => client.GetAsync(
            $"api/stores/{encodedStoreId}/cloud-backups/{encodedEntryId}/download",
            HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(), TimeSpan.FromMinutes(90), retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        // The name check runs on the full path. For example, "x.ZIP" passes because the comparison
        // ignores case, while "x.zip.tmp" fails.
        destinationFilePath = Path.GetFullPath(destinationFilePath);
        var destinationFileName = Path.GetFileName(destinationFilePath);
        if (string.IsNullOrWhiteSpace(destinationFileName) ||
            (!destinationFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
             !destinationFileName.EndsWith(".backup", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("클라우드 백업 저장 파일 경로가 올바르지 않습니다.");
        }
        // Missing parent folders are created. A path with no directory part skips this step.
        var destinationDirectory = Path.GetDirectoryName(destinationFilePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Writing to a side file keeps any existing file at the destination intact until the
        // download and its hash check both succeed.
        var tempFilePath = destinationFilePath + ".partial";
        // A separate 90-minute limit covers reading the body, which starts only after Send has
        // returned the headers.
        using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(90));
        try
        {
            using (var responseStream = response.Content.ReadAsStream(downloadTimeout.Token))
            using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                long totalRead = 0;
                long reportedBytes = 0;
                const int progressReportThreshold = 1024 * 1024;
                // Read returns 0 only at the end of the stream, which ends the loop. The timeout
                // token is checked after every chunk.
                while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    downloadTimeout.Token.ThrowIfCancellationRequested();
                    fileStream.Write(buffer, 0, read);
                    totalRead += read;
                    // Progress is reported once at least 1 MiB has arrived since the last report.
                    // With full 81,920-byte reads, the first report comes on the 13th read at
                    // 1,064,960 bytes, because 12 reads total only 983,040.
                    if (downloadedBytes is not null && totalRead - reportedBytes >= progressReportThreshold)
                    {
                        reportedBytes = totalRead;
                        downloadedBytes.Report(totalRead);
                    }
                }
                // A final report always sends the exact total, including a tail under 1 MiB or an
                // empty download.
                if (downloadedBytes is not null)
                {
                    downloadedBytes.Report(totalRead);
                }
            }

            // The file is reopened for hashing after the write stream is disposed, so the hash
            // covers every byte that was flushed to disk.
            using (var verifyStream = File.OpenRead(tempFilePath))
            {
                var localHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(verifyStream)).ToLowerInvariant();
                // The hash is compared as lowercase hex, ignoring case. When the entry has no
                // hash, the file is accepted without a comparison.
                if (!string.IsNullOrWhiteSpace(entry.ContentHash) &&
                    !string.Equals(localHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("내려받은 백업 파일 해시가 원장과 다릅니다. 다시 시도해 주세요.");
                }
            }

            // File.Move without an overwrite flag throws if the target exists, so any earlier file
            // is deleted first.
            if (File.Exists(destinationFilePath))
            {
                File.Delete(destinationFilePath);
            }
            File.Move(tempFilePath, destinationFilePath);
            return entry;
        }
        catch
        {
            TryDeleteFileQuietly(tempFilePath);
            throw;
        }
    }

    /// <summary>
    /// Deletes the file if it exists and ignores any error, so cleanup after a failed download
    /// cannot hide the original exception.
    /// </summary>
    private static void TryDeleteFileQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uploads a replay file for a game session as multipart form data, with the session's replay
    /// details sent as text fields alongside the file.
    /// </summary>
    public RiotLeagueReplayUploadResult UploadRiotLeagueReplayFile(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        RiotLeagueGameSessionSubmitRequest session,
        string replayFilePath)
    {
        // The session is checked before the enabled flag, so a null session or blank SessionId is
        // reported even when integration is off.
        if (session is null || string.IsNullOrWhiteSpace(session.SessionId))
        {
            return new RiotLeagueReplayUploadResult(false, "SessionId is required.", string.Empty, string.Empty, string.Empty, 0, string.Empty, null);
        }

        if (!IsEnabled)
        {
            return new RiotLeagueReplayUploadResult(false, "Central server integration is disabled.", session.SessionId, session.ReplayFileName, string.Empty, 0, string.Empty, null);
        }

        if (string.IsNullOrWhiteSpace(replayFilePath) || !File.Exists(replayFilePath))
        {
            return new RiotLeagueReplayUploadResult(false, "Replay file was not found.", session.SessionId, string.Empty, string.Empty, 0, string.Empty, null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        var encodedSessionId = Uri.EscapeDataString(session.SessionId);
        // FileShare.ReadWrite | FileShare.Delete lets other processes keep writing to or removing
        // the replay while it is being read.
        using var fileStream = new FileStream(replayFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan);
        using var content = new MultipartFormDataContent();
        // The "memberId" form field is filled from the session's UserName.
        content.Add(new StringContent(session.UserName ?? string.Empty), "memberId");
        content.Add(new StringContent(session.ReplayPath ?? string.Empty), "replayPath");
        content.Add(new StringContent(session.ReplayMetadataJson ?? string.Empty), "replayMetadataJson");
        content.Add(new StringContent(session.ReplayContentHash ?? string.Empty), "replayContentHash");
        // A negative size is clamped to 0 and formatted with the invariant culture, so -5 is sent
        // as "0" and 1234 as "1234" with no group separators.
        content.Add(new StringContent(Math.Max(0L, session.ReplaySizeBytes).ToString(System.Globalization.CultureInfo.InvariantCulture)), "replaySizeBytes");
        var streamContent = new StreamContent(fileStream);
        streamContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/octet-stream");
        // The session's ReplayFileName is used when set, otherwise the file's own name. Either one
        // is passed through NormalizeReplayFileName together with the session id.
        var replayFileName = RiotLeagueReplayFileStore.NormalizeReplayFileName(
            string.IsNullOrWhiteSpace(session.ReplayFileName) ? Path.GetFileName(replayFilePath) : session.ReplayFileName,
            session.SessionId);
        content.Add(streamContent, "replay", replayFileName);

        using var response = Send(client => client.PostAsync(
            $"api/stores/{encodedStoreId}/riot/league/sessions/{encodedSessionId}/replay",
            content).GetAwaiter().GetResult(), TimeSpan.FromMinutes(2), retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<RiotLeagueReplayUploadResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new RiotLeagueReplayUploadResult(false, "The central server did not return a Riot replay upload result.", session.SessionId, replayFileName, string.Empty, 0, string.Empty, null);
    }

    /// <summary>
    /// Submits a game session in the same way as the other session methods, wrapping it with the
    /// store's id, name and endpoint.
    /// </summary>
    public CentralRiotValorantGameSessionSyncResult SubmitRiotValorantGameSession(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        RiotValorantGameSessionSubmitRequest session)
    {
        if (!IsEnabled)
        {
            return new CentralRiotValorantGameSessionSyncResult(false, "Central server integration is disabled.", session.SessionId, string.Empty, "failed", null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        var request = new CentralRiotValorantGameSessionSubmitRequest(
            store.StoreId,
            store.StoreName,
            string.IsNullOrWhiteSpace(counterServerEndpoint) ? store.CounterServerEndpoint : counterServerEndpoint,
            session);

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/stores/{encodedStoreId}/riot/valorant/sessions",
            request,
            SerializerOptions).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralRiotValorantGameSessionSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralRiotValorantGameSessionSyncResult(false, "The central server did not return a Riot Valorant session result.", session.SessionId, string.Empty, "failed", null);
    }

    /// <summary>
    /// Submits another kind of game session in the same way, posting to the store's pubg/sessions
    /// path.
    /// </summary>
    public CentralPubgGameSessionSyncResult SubmitPubgGameSession(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        PubgGameSessionSubmitRequest session)
    {
        if (!IsEnabled)
        {
            return new CentralPubgGameSessionSyncResult(false, "Central server integration is disabled.", session.SessionId, string.Empty, "failed", null);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var storeIdentity = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        var encodedStoreId = Uri.EscapeDataString(storeIdentity);
        var request = new CentralPubgGameSessionSubmitRequest(
            store.StoreId,
            store.StoreName,
            string.IsNullOrWhiteSpace(counterServerEndpoint) ? store.CounterServerEndpoint : counterServerEndpoint,
            session);

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/stores/{encodedStoreId}/pubg/sessions",
            request,
            SerializerOptions).GetAwaiter().GetResult(), StandardTimeout, retryWithLatestTokenOnUnauthorized: true, authenticationTokenOverride: token);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralPubgGameSessionSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralPubgGameSessionSyncResult(false, "The central server did not return a PUBG session result.", session.SessionId, string.Empty, "failed", null);
    }
}
