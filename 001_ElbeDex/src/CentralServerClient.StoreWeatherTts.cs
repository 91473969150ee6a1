/*
 * Synchronous client calls from the store PC to the central server's store-scoped HTTP endpoints,
 * covering connection checks, the credit ledger, paid-game recommendations and images, weather
 * locations and forecasts, and TTS voices and audio. Every public method except LoadCurrentStore,
 * CheckCurrentStoreConnection and GenerateAndDownloadTtsAudio runs the same sequence. It handles
 * the disabled case, calls RegisterStore, resolves the local token, and takes the store id from
 * _profile or else from the registered store. It then escapes that id into the path, calls Send
 * with the token as override, and reads JSON or raw bytes. Each async HttpClient call is blocked
 * on with GetAwaiter().GetResult().
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// 매장 PC에서 중앙서버 웹앱으로 넘어가는 API 클라이언트이다.
/// </summary>
public sealed partial class CentralServerClient
{
    /// <summary>
    /// Returns true only when the snapshot's StoreId matches storeId ignoring case and its token
    /// state fits. For example, ids "abc" and "ABC" with a blank token and IsAllowed false give
    /// true. A non-blank token equal to localApiToken gives true. IsAllowed true with a blank token
    /// gives false.
    /// </summary>
    private static bool IsCurrentStoreConnection(CentralMemberStoreConnectionSnapshot? store, string storeId, string localApiToken)
    {
        // A null snapshot or a different store id ends the check before any token comparison.
        if (store == null || !string.Equals(store.StoreId, storeId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Two cases pass: a store not yet allowed with no token issued, or a non-blank token
        // matching the local one exactly with ordinal case-sensitive comparison.
        return (!store.IsAllowed && string.IsNullOrWhiteSpace(store.ApiToken))
            || (!string.IsNullOrWhiteSpace(store.ApiToken) && string.Equals(store.ApiToken, localApiToken, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reuses RegisterStore directly, so the caller gets whatever snapshot registration returns,
    /// including its exceptions.
    /// </summary>
    public CentralStoreSnapshot LoadCurrentStore(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        return RegisterStore(counterServerEndpoint, localServerProfile);
    }

    /// <summary>
    /// Builds a status snapshot in two stages, the health endpoint first and then the store lookup,
    /// and never throws for network or HTTP failures. Each failure becomes a status with a Korean
    /// message and the same checkedAt stamp.
    /// </summary>
    public CentralServerConnectionStatusSnapshot CheckCurrentStoreConnection(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null, bool refreshTokenFromDisk = false)
    {
        // ISO 8601 round-trip UTC timestamp, captured once so every returned status carries the
        // moment the check started.
        var checkedAt = DateTime.UtcNow.ToString("O");
        // The token is resolved before any disk refresh is attempted, so later checks use this
        // value even if the refresh succeeds.
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        // Short-circuits, so the configured source is only read when the caller asked for it; the
        // flag reports whether that refresh succeeded.
        bool canRefreshTokenFromDisk = refreshTokenFromDisk && TryRefreshApiTokenFromConfiguredSource();
        var hasCentralAuthenticationToken = HasCentralAuthenticationToken(localApiToken);
        if (!IsEnabled)
        {
            // When integration is disabled, no request is made and every boolean except the token
            // flag and the refresh flag is false.
            return CreateConnectionStatus(false, hasCentralAuthenticationToken, false, false, canRefreshTokenFromDisk, false, null, "중앙서버 연동이 비활성화되어 있습니다.", checkedAt);
        }

        // 중앙서버 /api/health를 먼저 확인한다. 이 호출이 실패하면 중앙서버 연결 실패로 결론 낸다.
        try
        {
            // The health probe uses DefaultTimeout and passes no token override or retry flag,
            // unlike the store calls below.
            using var response = Send(static client => client.GetAsync("api/health").GetAwaiter().GetResult(), DefaultTimeout);
            // Any non-2xx health response, such as 503, is reported with its numeric code and
            // stops before the store lookup.
            if (!response.IsSuccessStatusCode)
            {
                return CreateConnectionStatus(false, hasCentralAuthenticationToken, false, false, canRefreshTokenFromDisk, false, null, $"중앙서버 상태 확인이 HTTP {(int)response.StatusCode}로 실패했습니다.", checkedAt);
            }
        }
        catch (Exception ex)
        {
            // Connection errors, timeouts and other exceptions from the probe are condensed by
            // CreateShortExceptionMessage into the message.
            return CreateConnectionStatus(false, hasCentralAuthenticationToken, false, false, canRefreshTokenFromDisk, false, null, "중앙서버에 연결할 수 없습니다. " + CreateShortExceptionMessage(ex), checkedAt);
        }

        // From here the leading boolean is true, since the health probe succeeded, and only the
        // store lookup can still fail.
        try
        {
            // Goes through RegisterStore, so an HTTP error status surfaces as an exception caught
            // by the handlers below.
            var store = LoadCurrentStore(counterServerEndpoint, localServerProfile);
            // The credit balance uses the N0 format under the current culture, so 12345 shows as
            // 12,345 in an English or Korean culture. The token flag is evaluated again here
            // rather than reusing the earlier value.
            return CreateConnectionStatus(true, HasCentralAuthenticationToken(localApiToken), true, true, canRefreshTokenFromDisk, false, store, $"중앙서버 통신 정상. 크레딧 {store.CreditBalance:N0}", checkedAt);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // This branch is taken only when the HttpRequestException carries status 401. The
            // message tells the operator to recover the token or register the store again on the
            // DB server.
            return CreateConnectionStatus(true, HasCentralAuthenticationToken(localApiToken), false, false, canRefreshTokenFromDisk, false, null, "중앙서버 토큰이 만료되었거나 일치하지 않습니다. 토큰 복구를 실행하거나 DB서버에서 중앙서버 매장을 다시 등록해 주세요.", checkedAt);
        }
        catch (Exception ex)
        {
            // Any other failure, including non-401 HTTP errors and JSON problems, falls here with
            // a shortened exception message.
            return CreateConnectionStatus(true, HasCentralAuthenticationToken(localApiToken), false, false, canRefreshTokenFromDisk, false, null, "중앙서버 매장 정보를 확인하지 못했습니다. " + CreateShortExceptionMessage(ex), checkedAt);
        }
    }

    /// <summary>
    /// Unlike most loaders here, this one throws when integration is disabled instead of returning
    /// an empty result.
    /// </summary>
    public IReadOnlyList<CentralCreditLedgerEntrySnapshot> LoadCurrentStoreLedger(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        // RegisterStore runs on every call, and its snapshot supplies the store id whenever the
        // profile has none.
        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        // A non-blank profile StoreId takes precedence over the id the server returned; the chosen
        // id is escaped so characters like '/' cannot change the path.
        string storeId = string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId;
        string encodedStoreId = Uri.EscapeDataString(storeId);
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/ledger").GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // Non-2xx responses throw HttpRequestException here, after Send has handled any 401 retry.
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list, so callers never receive null.
        return response.Content.ReadFromJsonAsync<List<CentralCreditLedgerEntrySnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new();
    }


    /// <summary>
    /// 중앙서버의 유료게임 추천 카탈로그를 한 요청으로 내려받는다.
    /// </summary>
    public CentralPaidGameRecommendationCatalogSnapshot LoadPaidGameRecommendationCatalog(string counterServerEndpoint, string? companyId = null, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            // The disabled placeholder has empty company and recommendation arrays, an empty
            // string field and the current UTC time.
            return new CentralPaidGameRecommendationCatalogSnapshot(Array.Empty<CentralPaidGameCompanySnapshot>(), Array.Empty<CentralPaidGameRecommendationSnapshot>(), string.Empty, DateTime.UtcNow.ToString("O"));
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // Null and surrounding spaces are removed, so " c1 " becomes "c1" and a whitespace-only id
        // becomes empty.
        string? normalizedCompanyId = (companyId ?? string.Empty).Trim();
        // An empty company id requests the whole catalog; otherwise the escaped id is added as the
        // companyId query value.
        string path = string.IsNullOrWhiteSpace(normalizedCompanyId)
            ? $"api/stores/{encodedStoreId}/paid-game-recommendations"
            : $"api/stores/{encodedStoreId}/paid-game-recommendations?companyId={Uri.EscapeDataString(normalizedCompanyId)}";
        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        // A JSON null body yields the same empty catalog shape as the disabled case, with a fresh
        // timestamp.
        return response.Content.ReadFromJsonAsync<CentralPaidGameRecommendationCatalogSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralPaidGameRecommendationCatalogSnapshot(Array.Empty<CentralPaidGameCompanySnapshot>(), Array.Empty<CentralPaidGameRecommendationSnapshot>(), string.Empty, DateTime.UtcNow.ToString("O"));
    }

    public IReadOnlyList<CentralWeatherLocationSnapshot> LoadWeatherLocations(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            // Disabled integration returns an empty array rather than throwing.
            return Array.Empty<CentralWeatherLocationSnapshot>();
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/weather/locations").GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        // Returns the server's list as-is, or an empty list for a JSON null body; HTTP errors
        // throw one line earlier.
        return response.Content.ReadFromJsonAsync<List<CentralWeatherLocationSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new();
    }

    public IReadOnlyList<CentralWeatherLocationSnapshot> SearchWeatherLocations(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile, string query, int maxCount = 30)
    {
        if (!IsEnabled)
        {
            return Array.Empty<CentralWeatherLocationSnapshot>();
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // A null query is sent as an empty string; the escaped value keeps spaces and '&' from
        // splitting the query string.
        string encodedQuery = Uri.EscapeDataString(query ?? string.Empty);
        // The count is clamped to 1 through 80, so 0 becomes 1, 200 becomes 80, and the default 30
        // is unchanged.
        int boundedMaxCount = Math.Clamp(maxCount, 1, 80);
        // The count is formatted with the invariant culture so the query value is plain digits
        // whatever the machine locale.
        string path = $"api/stores/{encodedStoreId}/weather/locations/search" +
            $"?query={encodedQuery}&maxCount={boundedMaxCount.ToString(CultureInfo.InvariantCulture)}";
        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<CentralWeatherLocationSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new();
    }

    /// <summary>
    /// Posts the request body as JSON to the store's weather locations and returns the location the
    /// server sends back.
    /// </summary>
    public CentralWeatherLocationSnapshot UpsertWeatherLocation(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile, CentralWeatherLocationUpsertRequest request)
    {
        if (!IsEnabled)
        {
            // Throws when disabled, because there is no meaningful placeholder for a saved
            // location.
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/weather/locations", request, SerializerOptions).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        // A JSON null body is an error here, unlike the list loaders that fall back to empty.
        return response.Content.ReadFromJsonAsync<CentralWeatherLocationSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The central server did not return a weather location.");
    }

    public CentralOutdoorWeatherSnapshot LoadOutdoorWeather(
        string counterServerEndpoint,
        string? locationId,
        string? sido,
        string? sigungu,
        string? eupmyeon,
        string? locationName,
        int nx,
        int ny,
        bool forceRefresh = false,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        // Null location fields are turned into empty strings so they can be escaped, sent and
        // echoed back without null checks.
        string normalizedLocationId = locationId ?? string.Empty;
        string normalizedSido = sido ?? string.Empty;
        string normalizedSigungu = sigungu ?? string.Empty;
        string normalizedEupmyeon = eupmyeon ?? string.Empty;
        string normalizedLocationName = locationName ?? string.Empty;
        if (!IsEnabled)
        {
            // The disabled result reports failure, echoes the requested location and grid, shows
            // "--.-°C" as the temperature placeholder and uses the code "CENTRAL_DISABLED".
            return new CentralOutdoorWeatherSnapshot(false, "Central server integration is disabled.", normalizedLocationName, nx, ny, null, "--.-°C", string.Empty, string.Empty, string.Empty, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), false, "CENTRAL_DISABLED", normalizedLocationId, normalizedSido, normalizedSigungu, normalizedEupmyeon);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        string encodedLocationId = Uri.EscapeDataString(normalizedLocationId);
        string encodedSido = Uri.EscapeDataString(normalizedSido);
        string encodedSigungu = Uri.EscapeDataString(normalizedSigungu);
        string encodedEupmyeon = Uri.EscapeDataString(normalizedEupmyeon);
        string encodedLocationName = Uri.EscapeDataString(normalizedLocationName);
        // Every query parameter is always sent, even when empty, so the server sees the same key
        // set on each request.
        string path = $"api/stores/{encodedStoreId}/weather/outdoor" +
            $"?locationId={encodedLocationId}&sido={encodedSido}&sigungu={encodedSigungu}&eupmyeon={encodedEupmyeon}&locationName={encodedLocationName}" +
            $"&nx={nx.ToString(CultureInfo.InvariantCulture)}&ny={ny.ToString(CultureInfo.InvariantCulture)}&forceRefresh={forceRefresh.ToString().ToLowerInvariant()}";
        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // HTTP errors throw, while a successful response with a JSON null body falls back to an
        // "EMPTY_RESPONSE" snapshot.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralOutdoorWeatherSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralOutdoorWeatherSnapshot(false, "The central server did not return weather data.", normalizedLocationName, nx, ny, null, "--.-°C", string.Empty, string.Empty, string.Empty, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), false, "EMPTY_RESPONSE", normalizedLocationId, normalizedSido, normalizedSigungu, normalizedEupmyeon);
    }

    /// <summary>
    /// 카운터 고객화면 전용 날씨 예보 스냅샷을 중앙서버에서 내려받는다.
    /// </summary>
    public CounterWeatherForecastSnapshot LoadWeatherForecast(
        string counterServerEndpoint,
        string? locationId,
        string? sido,
        string? sigungu,
        string? eupmyeon,
        string? locationName,
        int nx,
        int ny,
        bool forceRefresh = false,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        string normalizedLocationId = locationId ?? string.Empty;
        string normalizedSido = sido ?? string.Empty;
        string normalizedSigungu = sigungu ?? string.Empty;
        string normalizedEupmyeon = eupmyeon ?? string.Empty;
        string normalizedLocationName = locationName ?? string.Empty;
        // The disabled case and the null-body case both go through CreateWeatherForecastFailure so
        // they share one placeholder shape.
        if (!IsEnabled)
        {
            return CreateWeatherForecastFailure("Central server integration is disabled.", normalizedLocationName, nx, ny);
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        string encodedLocationId = Uri.EscapeDataString(normalizedLocationId);
        string encodedSido = Uri.EscapeDataString(normalizedSido);
        string encodedSigungu = Uri.EscapeDataString(normalizedSigungu);
        string encodedEupmyeon = Uri.EscapeDataString(normalizedEupmyeon);
        string encodedLocationName = Uri.EscapeDataString(normalizedLocationName);
        // Uses the same parameter set and encoding rules as LoadOutdoorWeather, but against the
        // forecast endpoint.
        string path = $"api/stores/{encodedStoreId}/weather/forecast" +
            $"?locationId={encodedLocationId}&sido={encodedSido}&sigungu={encodedSigungu}&eupmyeon={encodedEupmyeon}&locationName={encodedLocationName}" +
            $"&nx={nx.ToString(CultureInfo.InvariantCulture)}&ny={ny.ToString(CultureInfo.InvariantCulture)}&forceRefresh={forceRefresh.ToString().ToLowerInvariant()}";
        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // A non-2xx response throws instead of producing a failure snapshot.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterWeatherForecastSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? CreateWeatherForecastFailure("The central server did not return a weather forecast.", normalizedLocationName, nx, ny);
    }

    /// <summary>
    /// Builds an unsuccessful forecast that keeps the requested location name and grid, with zero
    /// and null values, "unknown" and "--.-°C" placeholders, and no forecast days.
    /// </summary>
    private static CounterWeatherForecastSnapshot CreateWeatherForecastFailure(string message, string locationName, int nx, int ny)
    {
        // One timestamp is taken and used for both time fields, so they are identical in the
        // failure result.
        string now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        return new CounterWeatherForecastSnapshot(
            false,
            message,
            locationName,
            nx,
            ny,
            0,
            0,
            null,
            "--.-°C",
            null,
            null,
            null,
            null,
            "unknown",
            "날씨 정보 없음",
            "·",
            null,
            Array.Empty<CounterWeatherForecastDaySnapshot>(),
            string.Empty,
            now,
            now,
            false,
            false);
    }

    public CentralTtsStatusSnapshot LoadTtsStatus(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            // The disabled status has an empty voice list and a false flag, stamped with the
            // current UTC time.
            return new CentralTtsStatusSnapshot(false, "Central server integration is disabled.", string.Empty, string.Empty, string.Empty, Array.Empty<string>(), false, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // The status and voice calls use TtsGenerationTimeout rather than StandardTimeout, like
        // the generation call.
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/tts/status").GetAwaiter().GetResult(),
            TtsGenerationTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralTtsStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralTtsStatusSnapshot(false, "The central server did not return TTS status.", string.Empty, string.Empty, string.Empty, Array.Empty<string>(), false, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    public IReadOnlyList<CentralTtsVoiceSnapshot> LoadTtsVoices(string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            return Array.Empty<CentralTtsVoiceSnapshot>();
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/tts/voices").GetAwaiter().GetResult(),
            TtsGenerationTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        response.EnsureSuccessStatusCode();
        // Returns an empty list for a JSON null body; HTTP errors throw.
        return response.Content.ReadFromJsonAsync<List<CentralTtsVoiceSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new();
    }

    /// <summary>
    /// Asks the central server to synthesize audio and returns its result record. Server-side
    /// failures come back as an unsuccessful result instead of an exception.
    /// </summary>
    public CentralTtsGenerationResult GenerateTtsAudio(string counterServerEndpoint, CentralTtsGenerateRequest request, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            return CreateFailedTtsGenerationResult("Central server integration is disabled.");
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/tts/generate", request, SerializerOptions).GetAwaiter().GetResult(),
            TtsGenerationTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // A non-2xx response is not thrown; its body text is read and turned into the failure
        // message by CreateServerErrorMessage.
        if (!response.IsSuccessStatusCode)
        {
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return CreateFailedTtsGenerationResult(CreateServerErrorMessage("Central TTS generation failed.", body));
        }

        // A JSON null body also becomes a failure result rather than null.
        return response.Content.ReadFromJsonAsync<CentralTtsGenerationResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? CreateFailedTtsGenerationResult("The central server did not return a TTS generation result.");
    }

    /// <summary>
    /// Downloads the audio bytes for an id. The id is trimmed only for the URL, while the result
    /// echoes the id as passed, or empty for null.
    /// </summary>
    public CentralTtsAudioDownloadResult DownloadTtsAudio(string counterServerEndpoint, string audioId, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            return new CentralTtsAudioDownloadResult(false, "Central server integration is disabled.", audioId ?? string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // Trimming and escaping means " a1 " requests .../tts/audio/a1; a null id requests an
        // empty segment.
        string encodedAudioId = Uri.EscapeDataString((audioId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/tts/audio/{encodedAudioId}").GetAwaiter().GetResult(),
            TtsDownloadTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // As with generation, HTTP failure becomes an unsuccessful result carrying the server's
        // error text and no bytes.
        if (!response.IsSuccessStatusCode)
        {
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return new CentralTtsAudioDownloadResult(false, CreateServerErrorMessage("Central TTS audio download failed.", body), audioId ?? string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        }

        byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // A missing Content-Type falls back to "audio/wav".
        string contentType = response.Content.Headers.ContentType?.MediaType ?? "audio/wav";
        // The file name is taken from the encoded filename* parameter if present, else the plain
        // filename with quotes stripped. Failing both it is built from the untrimmed id, so "a1"
        // gives "tts-a1.wav" and null gives "tts-.wav".
        string fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? "tts-" + audioId + ".wav";
        return new CentralTtsAudioDownloadResult(true, "TTS audio was downloaded.", audioId ?? string.Empty, fileName, contentType, bytes);
    }

    /// <summary>
    /// Chains generation and download; RegisterStore and token resolution run again inside each
    /// call.
    /// </summary>
    public CentralTtsAudioDownloadResult GenerateAndDownloadTtsAudio(string counterServerEndpoint, CentralTtsGenerateRequest request, LocalServerConnectionProfile? localServerProfile = null)
    {
        var generation = GenerateTtsAudio(counterServerEndpoint, request, localServerProfile);
        if (!generation.Success)
        {
            // A failed generation is returned as a download failure with the generation's message
            // and metadata and no bytes, so no download is attempted.
            return new CentralTtsAudioDownloadResult(false, generation.Message, generation.AudioId, generation.FileName, generation.ContentType, Array.Empty<byte>());
        }

        // Downloads with the AudioId returned by the server, not any id from the request.
        return DownloadTtsAudio(counterServerEndpoint, generation.AudioId, localServerProfile);
    }

    /// <summary>
    /// 중앙서버가 저장한 게임사 아이콘 원본 바이트를 그대로 내려받는다.
    /// </summary>
    public CentralPaidGameCompanyIconDownloadResult DownloadPaidGameCompanyIcon(string counterServerEndpoint, string companyId, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            // Disabled integration gives an unsuccessful result with empty strings and no bytes.
            return new CentralPaidGameCompanyIconDownloadResult(false, string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // The company id is trimmed and escaped for the path; null becomes an empty segment.
        string encodedCompanyId = Uri.EscapeDataString((companyId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/paid-game-companies/{encodedCompanyId}/icon").GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // Unlike the TTS download, a non-2xx response throws here instead of returning a failure
        // result.
        response.EnsureSuccessStatusCode();
        byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // A missing Content-Type falls back to "image/png".
        string contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
        // The file name is chosen as in DownloadTtsAudio; the final fallback uses the untrimmed
        // company id plus ".png".
        string fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? companyId + ".png";
        // Last-Modified is converted to a UTC round-trip string, or left empty when the header is
        // absent.
        string lastModifiedUtc = response.Content.Headers.LastModified?.UtcDateTime.ToString("O") ?? string.Empty;
        return new CentralPaidGameCompanyIconDownloadResult(true, fileName, contentType, lastModifiedUtc, bytes);
    }

    /// <summary>
    /// 중앙서버에 저장된 유료게임 추천 썸네일 원본 바이트를 그대로 내려받는다.
    /// </summary>
    public CentralPaidGameRecommendationThumbnailDownloadResult DownloadPaidGameRecommendationThumbnail(string counterServerEndpoint, string recommendationId, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            // Disabled integration gives an unsuccessful result with empty strings and no bytes,
            // matching the icon download.
            return new CentralPaidGameRecommendationThumbnailDownloadResult(false, string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        }

        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        string localApiToken = ResolveStoreAuthenticationToken(localServerProfile);
        string encodedStoreId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_profile.StoreId) ? store.StoreId : _profile.StoreId);
        // The recommendation id is trimmed and escaped for the path segment before the thumbnail
        // request.
        string encodedRecommendationId = Uri.EscapeDataString((recommendationId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync($"api/stores/{encodedStoreId}/paid-game-recommendations/{encodedRecommendationId}/thumbnail").GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: true,
            authenticationTokenOverride: localApiToken);
        // A non-2xx response throws; after that, the bytes are returned unchanged together with
        // header-derived metadata.
        response.EnsureSuccessStatusCode();
        byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        string contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
        // The fallback name uses the untrimmed recommendation id, so "r7" yields "r7.png".
        string fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? recommendationId + ".png";
        // An absent Last-Modified header leaves the timestamp empty rather than inventing one.
        string lastModifiedUtc = response.Content.Headers.LastModified?.UtcDateTime.ToString("O") ?? string.Empty;
        return new CentralPaidGameRecommendationThumbnailDownloadResult(true, fileName, contentType, lastModifiedUtc, bytes);
    }
}
