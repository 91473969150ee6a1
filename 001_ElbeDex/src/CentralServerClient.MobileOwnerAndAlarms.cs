/*
 * Sends store-scoped requests from the counter side to the central server: critical error reports,
 * mobile owner pairing requests and dashboard sync, bank transfer alarm notifications and their
 * acknowledgement, owner app alerts, AI product image generation, and an SMS overload. Most
 * methods follow one sequence: return a neutral result when IsEnabled is false, resolve a store
 * authentication token from the local server profile, and URL-escape the store id into the route.
 * They then send through Send or SendAsync with a timeout and that token as override, and parse
 * the JSON body with SerializerOptions, using a fallback result when the body deserializes to
 * null. The two polling readers can use a long-poll wait route. A 404 from that route makes them
 * fall back to the plain route and record a retry-after time in a per-feed field, and a successful
 * wait resets that field to DateTime.MinValue.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Reports one critical error for the store. Unlike the other methods, it registers the store
    /// first and takes the id, name and endpoint from that registration.
    /// </summary>
    public CentralCriticalErrorReportResult ReportCriticalError(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        CentralCriticalErrorReportRequest request)
    {
        // When disabled, nothing is sent, and the result carries a UTC timestamp in round-trip "O"
        // format.
        if (!IsEnabled)
        {
            return new CentralCriticalErrorReportResult(false, false, "Central server integration is disabled.", DateTime.UtcNow.ToString("O"));
        }

        // RegisterStore runs on every report. Its StoreId drives both the route and the body, not
        // ResolveConfiguredStoreId.
        var store = RegisterStore(counterServerEndpoint, localServerProfile);
        // The `with` expression copies the request. StoreId is always replaced, and blank fields
        // are filled in; for example, StoreName "" becomes store.StoreName and MachineName "  "
        // becomes Environment.MachineName.
        var normalizedRequest = request with
        {
            StoreId = store.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? store.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint) ? store.CounterServerEndpoint : request.CounterServerEndpoint,
            MachineName = string.IsNullOrWhiteSpace(request.MachineName) ? Environment.MachineName : request.MachineName
        };

        // Escaping keeps the id as one path segment, so "a/b" becomes "a%2Fb" and does not add a
        // route level.
        var encodedStoreId = Uri.EscapeDataString(store.StoreId);
        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        // Blocks the calling thread on the async post using CriticalErrorReportTimeout. GetResult
        // rethrows the original exception rather than an AggregateException.
        using var response = Send(client => client
            .PostAsJsonAsync($"api/stores/{encodedStoreId}/critical-errors", normalizedRequest, SerializerOptions)
            .GetAwaiter()
            .GetResult(), CriticalErrorReportTimeout, authenticationTokenOverride: storeAuthenticationToken);
        // A non-2xx status throws HttpRequestException, so on HTTP failure the caller gets an
        // exception rather than a failed result object.
        response.EnsureSuccessStatusCode();
        // A JSON "null" body becomes a failed result with an explanatory message instead of a null
        // return.
        return response.Content
            .ReadFromJsonAsync<CentralCriticalErrorReportResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralCriticalErrorReportResult(false, false, "The central server did not return an error report result.", DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Returns the store's pending mobile owner pairing requests. When waitForRequests is set, it
    /// can hold the connection open on the server's wait route.
    /// </summary>
    public IReadOnlyList<MobileOwnerPairingRequestStatus> LoadMobileOwnerPairingRequests(string counterServerEndpoint, LocalServerConnectionProfile localServerProfile, bool waitForRequests = false, TimeSpan? waitTimeout = null)
    {
        if (!IsEnabled)
        {
            return Array.Empty<MobileOwnerPairingRequestStatus>();
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        // The wait route is used only when the caller asks for it and the pairing backoff flag is
        // not raised. Otherwise the method does a single plain fetch.
        var allowWaitEndpoint = waitForRequests && !IsMobileOwnerPairingWaitEndpointInBackoff;
        var effectiveWaitTimeout = waitTimeout ?? TimeSpan.FromSeconds(25);
        // Rounds the wait up to whole seconds, then bounds it to 1–55. For example, null gives 25
        // s → 25, 0.2 s gives 1, 90 s gives 55, and a negative span gives 1.
        var waitTimeoutSeconds = Math.Clamp((int)Math.Ceiling(effectiveWaitTimeout.TotalSeconds), 1, 55);
        var path = allowWaitEndpoint
            ? $"api/stores/{encodedStoreId}/mobile-owner/pairing-requests/wait?timeoutSeconds={waitTimeoutSeconds}"
            : $"api/stores/{encodedStoreId}/mobile-owner/pairing-requests";
        // The client timeout is the server wait plus 5 s, so the client does not abort before the
        // server answers: 25 → 30 s and 55 → 60 s. Plain fetches use StandardTimeout.
        var requestTimeout = allowWaitEndpoint
            ? TimeSpan.FromSeconds(waitTimeoutSeconds + 5)
            : StandardTimeout;
        using var response = Send(client => client.GetAsync(path).GetAwaiter().GetResult(), requestTimeout, authenticationTokenOverride: storeAuthenticationToken);
        // A 404 from the wait route is treated as the route being unavailable, and the plain route
        // is fetched in the same call so the caller still gets a list. Other error statuses from
        // the wait route are not retried and throw below.
        if (allowWaitEndpoint && response.StatusCode == HttpStatusCode.NotFound)
        {
            // Records when the wait route may be tried again, as now plus
            // MobileOwnerPairingWaitEndpointRetryDelay.
            _mobileOwnerPairingWaitEndpointRetryAfterUtc = DateTime.UtcNow + MobileOwnerPairingWaitEndpointRetryDelay;
            using var fallbackResponse = Send(
                client => client.GetAsync($"api/stores/{encodedStoreId}/mobile-owner/pairing-requests").GetAwaiter().GetResult(),
                StandardTimeout,
                authenticationTokenOverride: storeAuthenticationToken);
            // If the fallback fetch also fails, this throws. The retry-after time set above has
            // already been stored.
            fallbackResponse.EnsureSuccessStatusCode();
            return fallbackResponse.Content
                .ReadFromJsonAsync<IReadOnlyList<MobileOwnerPairingRequestStatus>>(SerializerOptions)
                .GetAwaiter()
                .GetResult() ?? Array.Empty<MobileOwnerPairingRequestStatus>();
        }

        response.EnsureSuccessStatusCode();
        if (allowWaitEndpoint)
        {
            // A successful wait clears the retry-after time to DateTime.MinValue.
            _mobileOwnerPairingWaitEndpointRetryAfterUtc = DateTime.MinValue;
        }

        // A JSON "null" body yields an empty array, so callers never receive null.
        return response.Content
            .ReadFromJsonAsync<IReadOnlyList<MobileOwnerPairingRequestStatus>>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? Array.Empty<MobileOwnerPairingRequestStatus>();
    }

    /// <summary>
    /// Async counterpart with the same route choice, timeouts and 404 fallback. The cancellation
    /// token reaches SendAsync, GetAsync and the JSON read, and ConfigureAwait(false) avoids
    /// resuming on a captured context.
    /// </summary>
    public async Task<IReadOnlyList<MobileOwnerPairingRequestStatus>> LoadMobileOwnerPairingRequestsAsync(string counterServerEndpoint, LocalServerConnectionProfile localServerProfile, bool waitForRequests = false, TimeSpan? waitTimeout = null, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return Array.Empty<MobileOwnerPairingRequestStatus>();
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        var allowWaitEndpoint = waitForRequests && !IsMobileOwnerPairingWaitEndpointInBackoff;
        var effectiveWaitTimeout = waitTimeout ?? TimeSpan.FromSeconds(25);
        var waitTimeoutSeconds = Math.Clamp((int)Math.Ceiling(effectiveWaitTimeout.TotalSeconds), 1, 55);
        var path = allowWaitEndpoint
            ? $"api/stores/{encodedStoreId}/mobile-owner/pairing-requests/wait?timeoutSeconds={waitTimeoutSeconds}"
            : $"api/stores/{encodedStoreId}/mobile-owner/pairing-requests";
        var requestTimeout = allowWaitEndpoint
            ? TimeSpan.FromSeconds(waitTimeoutSeconds + 5)
            : StandardTimeout;

        using var response = await SendAsync(
            client => client.GetAsync(path, cancellationToken),
            requestTimeout,
            authenticationTokenOverride: storeAuthenticationToken,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Writes the same retry-after field as the synchronous method, so both variants share one
        // record of the wait route's 404.
        if (allowWaitEndpoint && response.StatusCode == HttpStatusCode.NotFound)
        {
            _mobileOwnerPairingWaitEndpointRetryAfterUtc = DateTime.UtcNow + MobileOwnerPairingWaitEndpointRetryDelay;
            using var fallbackResponse = await SendAsync(
                client => client.GetAsync($"api/stores/{encodedStoreId}/mobile-owner/pairing-requests", cancellationToken),
                StandardTimeout,
                authenticationTokenOverride: storeAuthenticationToken,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            fallbackResponse.EnsureSuccessStatusCode();
            return await fallbackResponse.Content
                .ReadFromJsonAsync<IReadOnlyList<MobileOwnerPairingRequestStatus>>(SerializerOptions, cancellationToken)
                .ConfigureAwait(false) ?? Array.Empty<MobileOwnerPairingRequestStatus>();
        }

        response.EnsureSuccessStatusCode();
        if (allowWaitEndpoint)
        {
            _mobileOwnerPairingWaitEndpointRetryAfterUtc = DateTime.MinValue;
        }

        return await response.Content
            .ReadFromJsonAsync<IReadOnlyList<MobileOwnerPairingRequestStatus>>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false) ?? Array.Empty<MobileOwnerPairingRequestStatus>();
    }

    /// <summary>
    /// Pushes one pairing request's status to the central server with PUT and returns the server's
    /// version of it.
    /// </summary>
    public MobileOwnerPairingRequestStatus SyncMobileOwnerPairingRequestStatus(string counterServerEndpoint, LocalServerConnectionProfile localServerProfile, MobileOwnerPairingRequestStatus status)
    {
        if (!IsEnabled)
        {
            // When disabled, returns the caller's object unchanged, which looks the same as a sync
            // that changed nothing.
            return status;
        }

        var storeId = ResolveConfiguredStoreId();
        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(storeId);
        // The request id becomes its own escaped path segment. A null RequestId makes
        // Uri.EscapeDataString throw ArgumentNullException.
        var encodedRequestId = Uri.EscapeDataString(status.RequestId);
        // StoreId is always replaced by the configured id, and a blank StoreName falls back to the
        // profile's name.
        var request = status with
        {
            StoreId = storeId,
            StoreName = string.IsNullOrWhiteSpace(status.StoreName) ? _profile.StoreName : status.StoreName
        };

        using var response = Send(
            client => client.PutAsJsonAsync($"api/stores/{encodedStoreId}/mobile-owner/pairing-requests/{encodedRequestId}", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            StandardTimeout,
            authenticationTokenOverride: storeAuthenticationToken);
        response.EnsureSuccessStatusCode();
        // If the body is JSON "null", returns the normalized request that was sent rather than the
        // caller's original.
        return response.Content
            .ReadFromJsonAsync<MobileOwnerPairingRequestStatus>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? request;
    }

    /// <summary>
    /// Posts the mobile owner dashboard snapshot for the configured store.
    /// </summary>
    public CentralMobileOwnerDashboardSyncResult SyncMobileOwnerDashboard(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        CentralMobileOwnerDashboardSyncRequest request)
    {
        if (!IsEnabled)
        {
            // The disabled result echoes request.StoreId as supplied, not the configured id.
            return new CentralMobileOwnerDashboardSyncResult(
                false,
                request.StoreId,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                "Central server integration is disabled.");
        }

        var storeId = ResolveConfiguredStoreId();
        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(storeId);
        // Fills blank fields before sending. A blank endpoint takes the parameter, and a null
        // parameter becomes "". SyncedAtUtc is stamped once here and reused by the fallback result
        // below.
        var normalizedRequest = request with
        {
            StoreId = storeId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? _profile.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint)
                ? counterServerEndpoint ?? string.Empty
                : request.CounterServerEndpoint,
            SyncedAtUtc = string.IsNullOrWhiteSpace(request.SyncedAtUtc)
                ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                : request.SyncedAtUtc,
            MachineName = string.IsNullOrWhiteSpace(request.MachineName) ? Environment.MachineName : request.MachineName
        };

        // No timeout argument is passed, so Send's default parameter value applies.
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/mobile-owner/dashboard", normalizedRequest, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            authenticationTokenOverride: storeAuthenticationToken);
        response.EnsureSuccessStatusCode();
        // If the body is JSON "null", returns a failed result carrying the configured id and the
        // SyncedAtUtc that was sent.
        return response.Content
            .ReadFromJsonAsync<CentralMobileOwnerDashboardSyncResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralMobileOwnerDashboardSyncResult(
                false,
                storeId,
                normalizedRequest.SyncedAtUtc,
                "The central server did not return a mobile owner dashboard sync result.");
    }

    /// <summary>
    /// Fetches pending bank transfer alarm notifications. It uses the same wait-route, timeout and
    /// 404-fallback scheme as the pairing reader, with its own backoff field.
    /// </summary>
    public CentralBankTransferAlarmNotificationListResult LoadPendingBankTransferAlarmNotifications(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        int maxCount = 200,
        bool waitForNotifications = false,
        TimeSpan? waitTimeout = null)
    {
        if (!IsEnabled)
        {
            // When disabled, returns a result with a count of 0, no snapshots and a current
            // timestamp, without any network call.
            return new CentralBankTransferAlarmNotificationListResult(0, Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(), DateTime.UtcNow.ToString("O"));
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        // Bounds the batch size to 1–500: 0 becomes 1, 200 stays 200, and 1000 becomes 500.
        var normalizedMaxCount = Math.Clamp(maxCount, 1, 500);
        var allowWaitEndpoint = waitForNotifications && !IsBankTransferAlarmWaitEndpointInBackoff;
        var effectiveWaitTimeout = waitTimeout ?? TimeSpan.FromSeconds(25);
        var waitTimeoutSeconds = Math.Clamp((int)Math.Ceiling(effectiveWaitTimeout.TotalSeconds), 1, 55);
        // maxCount is sent on both routes, and only the wait route carries timeoutSeconds.
        var path = allowWaitEndpoint
            ? $"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications/wait?maxCount={normalizedMaxCount}&timeoutSeconds={waitTimeoutSeconds}"
            : $"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications?maxCount={normalizedMaxCount}";
        var requestTimeout = allowWaitEndpoint
            ? TimeSpan.FromSeconds(waitTimeoutSeconds + 5)
            : StandardTimeout;

        using var response = Send(
            client => client.GetAsync(path).GetAwaiter().GetResult(),
            requestTimeout,
            authenticationTokenOverride: storeAuthenticationToken);
        // A 404 here backs off only the alarm wait route. It does not touch the pairing field.
        if (allowWaitEndpoint && response.StatusCode == HttpStatusCode.NotFound)
        {
            _bankTransferAlarmWaitEndpointRetryAfterUtc = DateTime.UtcNow + BankTransferAlarmWaitEndpointRetryDelay;
            using var fallbackResponse = Send(
                client => client.GetAsync($"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications?maxCount={normalizedMaxCount}").GetAwaiter().GetResult(),
                StandardTimeout,
                authenticationTokenOverride: storeAuthenticationToken);
            // Failure of the plain fallback throws after the retry-after time has been recorded.
            fallbackResponse.EnsureSuccessStatusCode();
            return fallbackResponse.Content
                .ReadFromJsonAsync<CentralBankTransferAlarmNotificationListResult>(SerializerOptions)
                .GetAwaiter()
                .GetResult() ?? new CentralBankTransferAlarmNotificationListResult(
                    0,
                    Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(),
                    DateTime.UtcNow.ToString("O"));
        }

        response.EnsureSuccessStatusCode();
        if (allowWaitEndpoint)
        {
            // A successful wait resets the alarm retry-after time to DateTime.MinValue.
            _bankTransferAlarmWaitEndpointRetryAfterUtc = DateTime.MinValue;
        }

        // A JSON "null" body becomes an empty result rather than a null return.
        return response.Content
            .ReadFromJsonAsync<CentralBankTransferAlarmNotificationListResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralBankTransferAlarmNotificationListResult(
                0,
                Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(),
                DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Async counterpart of the alarm fetch. It has the same clamping, route choice and fallback,
    /// and passes cancellation through every awaited call.
    /// </summary>
    public async Task<CentralBankTransferAlarmNotificationListResult> LoadPendingBankTransferAlarmNotificationsAsync(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile,
        int maxCount = 200,
        bool waitForNotifications = false,
        TimeSpan? waitTimeout = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return new CentralBankTransferAlarmNotificationListResult(0, Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(), DateTime.UtcNow.ToString("O"));
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        var normalizedMaxCount = Math.Clamp(maxCount, 1, 500);
        var allowWaitEndpoint = waitForNotifications && !IsBankTransferAlarmWaitEndpointInBackoff;
        var effectiveWaitTimeout = waitTimeout ?? TimeSpan.FromSeconds(25);
        var waitTimeoutSeconds = Math.Clamp((int)Math.Ceiling(effectiveWaitTimeout.TotalSeconds), 1, 55);
        var path = allowWaitEndpoint
            ? $"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications/wait?maxCount={normalizedMaxCount}&timeoutSeconds={waitTimeoutSeconds}"
            : $"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications?maxCount={normalizedMaxCount}";
        var requestTimeout = allowWaitEndpoint
            ? TimeSpan.FromSeconds(waitTimeoutSeconds + 5)
            : StandardTimeout;

        using var response = await SendAsync(
            client => client.GetAsync(path, cancellationToken),
            requestTimeout,
            authenticationTokenOverride: storeAuthenticationToken,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (allowWaitEndpoint && response.StatusCode == HttpStatusCode.NotFound)
        {
            // Shares the retry-after field with the synchronous alarm fetch.
            _bankTransferAlarmWaitEndpointRetryAfterUtc = DateTime.UtcNow + BankTransferAlarmWaitEndpointRetryDelay;
            using var fallbackResponse = await SendAsync(
                client => client.GetAsync($"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications?maxCount={normalizedMaxCount}", cancellationToken),
                StandardTimeout,
                authenticationTokenOverride: storeAuthenticationToken,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            fallbackResponse.EnsureSuccessStatusCode();
            return await fallbackResponse.Content
                .ReadFromJsonAsync<CentralBankTransferAlarmNotificationListResult>(SerializerOptions, cancellationToken)
                .ConfigureAwait(false) ?? new CentralBankTransferAlarmNotificationListResult(
                    0,
                    Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(),
                    DateTime.UtcNow.ToString("O"));
        }

        response.EnsureSuccessStatusCode();
        if (allowWaitEndpoint)
        {
            _bankTransferAlarmWaitEndpointRetryAfterUtc = DateTime.MinValue;
        }

        return await response.Content
            .ReadFromJsonAsync<CentralBankTransferAlarmNotificationListResult>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false) ?? new CentralBankTransferAlarmNotificationListResult(
                0,
                Array.Empty<CentralBankTransferAlarmNotificationSnapshot>(),
                DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Acknowledges notifications by id so the server can mark them handled.
    /// </summary>
    public CentralBankTransferAlarmNotificationAcknowledgeResult AcknowledgeBankTransferAlarmNotifications(
        IEnumerable<string> notificationIds,
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile)
    {
        // A null sequence counts as empty, and blank ids are dropped. Duplicates are removed
        // case-insensitively, keeping the first spelling, so ["A", "a", " ", null, "b"] becomes
        // ["A", "b"].
        var ids = (notificationIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Returns without a request when disabled or when no ids remain. Even when disabled, the
        // result carries the count of distinct ids alongside zero.
        if (!IsEnabled || ids.Count == 0)
        {
            return new CentralBankTransferAlarmNotificationAcknowledgeResult(ids.Count, 0, DateTime.UtcNow.ToString("O"));
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        // Only the cleaned id list is posted, never the caller's raw sequence.
        var request = new CentralBankTransferAlarmNotificationAcknowledgeRequest(ids);

        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/bank-transfer-alarm/notifications/ack", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            StandardTimeout,
            authenticationTokenOverride: storeAuthenticationToken);
        response.EnsureSuccessStatusCode();
        // If the body is JSON "null", the fallback reports the sent id count and zero, the same
        // shape as the short-circuit result.
        return response.Content
            .ReadFromJsonAsync<CentralBankTransferAlarmNotificationAcknowledgeResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralBankTransferAlarmNotificationAcknowledgeResult(ids.Count, 0, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Posts an owner app alert as given, with no field normalization. Most HTTP outcomes become a
    /// result object instead of an exception.
    /// </summary>
    public CentralOwnerAppAlertResult SendOwnerAppAlert(CentralOwnerAppAlertRequest request, LocalServerConnectionProfile localServerProfile)
    {
        if (!IsEnabled)
        {
            // The message says, in Korean, that central server integration is turned off.
            return new CentralOwnerAppAlertResult(false, 0, "중앙서버 연동이 꺼져 있습니다.", 0);
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var encodedStoreId = Uri.EscapeDataString(ResolveConfiguredStoreId());
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{encodedStoreId}/owner-app-alerts", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            StandardTimeout,
            authenticationTokenOverride: storeAuthenticationToken);
        // A 404 or 405 is read as the central server not yet supporting these alerts. The Korean
        // message says so, the first value is true, the device count is zero, and nothing is
        // thrown.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return new CentralOwnerAppAlertResult(true, 0, "중앙서버가 엔플사장님 앱 알림을 아직 지원하지 않습니다.", 0);
        }

        // Client-side rejections are returned as results. The body is parsed on a best-effort
        // basis so any server explanation reaches the caller.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
        {
            CentralOwnerAppAlertResult? rejectedResult = null;
            // Any parse error is swallowed, so a malformed body still yields a rejection rather
            // than an exception.
            try
            {
                rejectedResult = response.Content
                    .ReadFromJsonAsync<CentralOwnerAppAlertResult>(SerializerOptions)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception)
            {
            }

            // Accepted and Devices are forced to false and 0 even if the body claims otherwise. An
            // unparsable body gives an empty message.
            return rejectedResult is null
                ? new CentralOwnerAppAlertResult(false, 0, string.Empty, 0)
                : rejectedResult with { Accepted = false, Devices = 0 };
        }

        // Any remaining non-success status, such as 500, throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<CentralOwnerAppAlertResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralOwnerAppAlertResult(false, 0, string.Empty, 0);
    }

    /// <summary>
    /// Asks the central server to generate a product image. Unlike the other methods, it throws
    /// when integration is disabled instead of returning a neutral result.
    /// </summary>
    public CentralAiProductImageGenerationResult GenerateProductImage(
        AiProductImageGenerationRequest request,
        string counterServerEndpoint,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        // Uses _profile.StoreId and StoreName directly, and the route is not store-scoped. A null
        // endpoint is sent as "".
        var centralRequest = new CentralAiProductImageGenerationRequest(
            _profile.StoreId,
            _profile.StoreName,
            counterServerEndpoint ?? string.Empty,
            request);
        // The 30-minute timeout allows for slow generation, and the calling thread stays blocked
        // for that long.
        using var response = Send(
            client => client.PostAsJsonAsync("api/ai/product-images/generate", centralRequest, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromMinutes(30),
            authenticationTokenOverride: storeAuthenticationToken);
        // On failure, reads the raw body and builds the exception text with
        // CreateServerErrorMessage from a Korean message carrying the numeric HTTP status.
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"중앙 AI 이미지 생성이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                responseText));
        }
        // A JSON "null" body throws rather than returning null.
        return response.Content
            .ReadFromJsonAsync<CentralAiProductImageGenerationResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? throw new InvalidOperationException("The central server did not return an AI product image result.");
    }

    /// <summary>
    /// Convenience overload that builds a CentralSmsSendRequest from separate arguments and the
    /// profile's store identity. It does no IsEnabled check of its own.
    /// </summary>
    public CentralSmsSendResult SendSms(
        string receiver,
        string message,
        string messageType,
        string sender,
        string title,
        string counterServerEndpoint,
        bool testMode = false,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        // A null endpoint is stored as "", and testMode is passed through unchanged.
        var request = new CentralSmsSendRequest(
            _profile.StoreId,
            _profile.StoreName,
            counterServerEndpoint ?? string.Empty,
            receiver,
            message,
            messageType,
            sender,
            title,
            testMode);
        // Delegates to the request-based overload, passing the same "" normalization for the
        // endpoint argument.
        return SendSms(request, counterServerEndpoint ?? string.Empty, localServerProfile);
    }
}
