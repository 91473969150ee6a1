/*
 * Synchronous HTTP wrappers in CounterServerClient for app payment cancel requests, PC messages,
 * operation logs, monitor access requests and grants, mobile owner pairing and settings, and the
 * mobile owner dashboard, sales and product order views. Each method builds a request, hands a
 * delegate to the shared Send helper, checks the status, and deserializes the JSON body with
 * SerializerOptions, blocking on the async calls with GetAwaiter().GetResult(). When the body
 * deserializes to null, most methods return a fixed placeholder, but a few throw
 * InvalidOperationException instead. LoadPcMessages is the only method that keeps state between
 * calls: a per-scope cache of messages and ETags guarded by _pcMessageCacheGate.
 */
using System.Net.Http.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public AppPaymentCancelRequestSnapshot SubmitAppPaymentCancelRequest(AppPaymentCancelRequestSnapshot request)
    {
        // The cancel request is normalized before sending, so the server receives the normalized
        // copy and never the caller's object as given.
        AppPaymentCancelRequestSnapshot normalizedRequest = VanPaymentDefaults.NormalizeCancelRequest(request);
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/app-payment-cancel-requests", normalizedRequest, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: null,
            allowAlternateEndpoints: true,
            countTransportFailureAsUnhealthy: false);
        // EnsureSuccessStatusCode throws for any status outside 200–299, so only a successful
        // response is deserialized, and an empty body becomes an exception rather than a
        // placeholder.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<AppPaymentCancelRequestSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The server did not return a payment cancel request result.");
    }

    public AppPaymentCancelRequestHistorySnapshot LoadPendingAppPaymentCancelRequests(string targetDeviceKind, string targetDeviceId)
    {
        // Null ids are sent as empty values, so both parameters are always present in the query
        // string, each escaped separately.
        string query =
            "targetDeviceKind=" + Uri.EscapeDataString(targetDeviceKind ?? string.Empty)
            + "&targetDeviceId=" + Uri.EscapeDataString(targetDeviceId ?? string.Empty);
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/app-payment-cancel-requests/pending?" + query).GetAwaiter().GetResult(),
            requestTimeout: null,
            allowAlternateEndpoints: true,
            countTransportFailureAsUnhealthy: false);
        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<AppPaymentCancelRequestHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult();
        // The raw result, which may be null, goes to NormalizeCancelRequestHistory, so null
        // handling for this call happens there rather than with a ?? fallback.
        return VanPaymentDefaults.NormalizeCancelRequestHistory(result);
    }

    public IReadOnlyList<PcMessageSnapshot> LoadPcMessages(string? pcNumber = null)
    {
        (IReadOnlyList<PcMessageSnapshot> Messages, string ETag)? cached;
        // The scope key is the trimmed PC number, or empty for null or whitespace. For example, "
        // 12 " and "12" share the cache entry "12", and null and "" share the all-messages entry.
        string scopeKey = string.IsNullOrWhiteSpace(pcNumber) ? string.Empty : pcNumber.Trim();
        lock (_pcMessageCacheGate)
        {
            // The lock covers only this lookup and the later store, not the HTTP call. Two
            // concurrent calls for the same scope can therefore both go to the server, and the
            // last one to finish overwrites the entry.
            cached = _pcMessageCacheByScope.TryGetValue(scopeKey, out var value) ? value : null;
        }

        string requestPath = string.IsNullOrWhiteSpace(pcNumber)
            ? "api/messages"
            : "api/messages?pcNumber=" + Uri.EscapeDataString(pcNumber.Trim());
        using HttpResponseMessage response = Send(client =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestPath);
            // A conditional request is made only when an earlier response for this scope carried a
            // non-blank ETag. Otherwise the full list is always fetched.
            if (cached.HasValue && !string.IsNullOrWhiteSpace(cached.Value.ETag))
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", cached.Value.ETag);
            }

            return client.Send(request);
        });
        // On 304 with a cached entry, a new list is returned, so callers cannot modify the cached
        // messages. A 304 without a cache entry falls through to EnsureSuccessStatusCode, which
        // throws because 304 is outside the 2xx range.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified && cached is not null)
        {
            return cached.Value.Messages.ToList();
        }

        response.EnsureSuccessStatusCode();
        // A null body becomes an empty list, and that empty list is still cached below together
        // with the response ETag.
        IReadOnlyList<PcMessageSnapshot> messages = response.Content.ReadFromJsonAsync<List<PcMessageSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? [];
        lock (_pcMessageCacheGate)
        {
            // A copy of the list is cached, and the caller receives the deserialized list itself.
            // A response without an ETag stores an empty string, so the next call for this scope
            // sends no If-None-Match.
            _pcMessageCacheByScope[scopeKey] = (messages.ToList(), response.Headers.ETag?.ToString() ?? string.Empty);
        }

        return messages;
    }

    public IReadOnlyList<OperationLogSnapshot> LoadOperationLogs()
    {
        using HttpResponseMessage response = Send(client => client.GetAsync("api/logs").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // Every log is fetched in one unparameterized GET. A null body yields an empty list.
        return response.Content.ReadFromJsonAsync<List<OperationLogSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? [];
    }

    public OperationLogQueryResult QueryOperationLogs(OperationLogQueryRequest request)
    {
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/logs/query", request, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // The fallback result echoes the paging the caller asked for, limited to the same bounds.
        // For example, Page 0 with PageSize 500 becomes page 1 with size 200, and PageSize 5
        // becomes 20. The count is 0 and the items are empty.
        return response.Content.ReadFromJsonAsync<OperationLogQueryResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new OperationLogQueryResult([], 0, Math.Max(1, request.Page), Math.Clamp(request.PageSize, 20, 200));
    }

    public MobileOwnerConnectionSettingsSnapshot LoadMobileOwnerConnectionSettings()
    {
        using HttpResponseMessage response = Send(client =>
            client.GetAsync("api/mobile-owner/settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // A null body gives a settings snapshot with both flags false, an empty list, an empty
        // string and a final false. Saving uses the same placeholder.
        return response.Content.ReadFromJsonAsync<MobileOwnerConnectionSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerConnectionSettingsSnapshot(false, false, [], string.Empty, false);
    }

    public MobileOwnerConnectionSettingsSnapshot SaveMobileOwnerConnectionSettings(MobileOwnerConnectionSettingsSnapshot settings)
    {
        using HttpResponseMessage response = Send(client =>
            client.PutAsJsonAsync("api/mobile-owner/settings", settings, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // The saved settings are returned as the server echoes them, so callers should use this
        // result rather than the object they passed in.
        return response.Content.ReadFromJsonAsync<MobileOwnerConnectionSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerConnectionSettingsSnapshot(false, false, [], string.Empty, false);
    }

    public IReadOnlyList<MonitorAccessRequestStatus> LoadPendingMonitorAccessRequests()
    {
        using HttpResponseMessage response = Send(client => client.GetAsync("api/monitor-access/requests/pending").GetAwaiter().GetResult());
        // A 404 is treated as "no pending requests" and returns an empty list instead of throwing.
        // Any other non-success status still throws below.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<MonitorAccessRequestStatus>>(SerializerOptions).GetAwaiter().GetResult() ?? [];
    }

    public MonitorAccessRequestStatus DecideMonitorAccessRequest(string requestId, MonitorAccessDecisionRequest decision)
    {
        // The id is normalized with a limit of 80 and an empty fallback, then escaped for the
        // path. The normalized id, not the raw one, also appears in the fallback status.
        string normalizedRequestId = InputSecurity.NormalizeIdentifier(requestId, 80, fallback: string.Empty);
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/monitor-access/requests/" + Uri.EscapeDataString(normalizedRequestId) + "/decision", decision, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // A null body yields a status carrying the request id and the state "expired", with all
        // other fields empty.
        return response.Content.ReadFromJsonAsync<MonitorAccessRequestStatus>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MonitorAccessRequestStatus(normalizedRequestId, string.Empty, string.Empty, "expired", string.Empty, string.Empty, string.Empty);
    }

    public MonitorAccessGrantSnapshot LoadMonitorAccessGrant()
    {
        using HttpResponseMessage response = Send(client => client.GetAsync("api/monitor-access/grant").GetAwaiter().GetResult());
        // A 404 means there is no grant and returns an inactive snapshot: false, 0 and empty
        // strings. This is the same value used for a null body and after a revoke with no body.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new MonitorAccessGrantSnapshot(false, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MonitorAccessGrantSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MonitorAccessGrantSnapshot(false, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    public MonitorAccessGrantSnapshot RevokeMonitorAccessGrant()
    {
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/monitor-access/grant/revoke", new { }, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MonitorAccessGrantSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MonitorAccessGrantSnapshot(false, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    public IReadOnlyList<MobileOwnerPairingRequestStatus> LoadPendingMobileOwnerPairingRequests()
    {
        using HttpResponseMessage response = Send(client =>
            client.GetAsync("api/mobile-owner/pairing-requests/pending").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // Unlike the monitor access list, a 404 here is not special-cased, so it throws through
        // EnsureSuccessStatusCode.
        return response.Content.ReadFromJsonAsync<List<MobileOwnerPairingRequestStatus>>(SerializerOptions).GetAwaiter().GetResult() ?? [];
    }

    public MobileOwnerPairingRequestStatus SubmitMobileOwnerPairingRequest(MobileOwnerPairingRequest request, TimeSpan? timeout = null)
    {
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/mobile-owner/pairing-requests", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: timeout);
        response.EnsureSuccessStatusCode();
        // A null body produces a "denied" status built from the request's own device id, name and
        // platform, with an empty request id and a message saying the request result was empty.
        return response.Content.ReadFromJsonAsync<MobileOwnerPairingRequestStatus>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerPairingRequestStatus(string.Empty, request.DeviceId, request.DeviceName, request.Platform, "denied", "연결 요청 결과가 비어 있습니다.", string.Empty, string.Empty);
    }

    public MobileOwnerPairingRequestStatus LoadMobileOwnerPairingRequestStatus(string requestId)
    {
        // The id is escaped once and reused. The fallback status therefore carries the escaped
        // form, not the raw id, so the two differ for ids containing reserved characters.
        string encodedRequestId = Uri.EscapeDataString(requestId ?? string.Empty);
        using HttpResponseMessage response = Send(client =>
            client.GetAsync("api/mobile-owner/pairing-requests/" + encodedRequestId).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerPairingRequestStatus>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerPairingRequestStatus(encodedRequestId, string.Empty, string.Empty, string.Empty, "expired", "연결 요청을 찾지 못했습니다.", string.Empty, string.Empty);
    }

    public MobileOwnerPairingRequestStatus DecideMobileOwnerPairingRequest(string requestId, MobileOwnerPairingDecisionRequest decision)
    {
        // Decisions go to the pending request's /decision sub-path. A null body yields an
        // "expired" status with a message that the request could not be processed.
        string encodedRequestId = Uri.EscapeDataString(requestId ?? string.Empty);
        using HttpResponseMessage response = Send(client =>
            client.PostAsJsonAsync("api/mobile-owner/pairing-requests/" + encodedRequestId + "/decision", decision, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerPairingRequestStatus>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MobileOwnerPairingRequestStatus(encodedRequestId, string.Empty, string.Empty, string.Empty, "expired", "연결 요청을 처리하지 못했습니다.", string.Empty, string.Empty);
    }

    public MobileOwnerDashboardSnapshot LoadMobileOwnerDashboard(string deviceToken, bool forceRefresh = false, TimeSpan? timeout = null)
    {
        using HttpResponseMessage response = Send(client =>
        {
            // A forced refresh adds forceRefresh=true and a Unix-millisecond timestamp, so each
            // forced URL differs from the last. The query is built inside the delegate, so each
            // request it sends gets a fresh timestamp.
            string query = forceRefresh
                ? $"?forceRefresh=true&_refresh={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
                : string.Empty;
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/mobile-owner/dashboard" + query);
            // The device token goes in a custom header rather than the URL, and a null token is
            // sent as an empty header value. TryAddWithoutValidation skips header format checks.
            request.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            if (forceRefresh)
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true,
                    MaxAge = TimeSpan.Zero,
                };
                request.Headers.Pragma.ParseAdd("no-cache");
            }

            return client.Send(request);
        }, timeout);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerDashboardSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("모바일 사장님 대시보드 응답이 비어 있습니다.");
    }

    public MobileOwnerDailySalesDetailSnapshot LoadMobileOwnerDailySalesDetail(
        string localDate,
        string deviceToken,
        TimeSpan? timeout = null)
    {
        var encodedLocalDate = Uri.EscapeDataString(localDate ?? string.Empty);
        using HttpResponseMessage response = Send(client =>
        {
            // Unlike the dashboard, the daily detail always adds the timestamp and no-cache
            // headers. There is no non-forced path.
            string query = $"?_refresh={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // The local date is escaped as a single path segment, so a value containing "/" stays
            // one segment. A null date becomes an empty segment.
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/mobile-owner/sales/daily/" + encodedLocalDate + query);
            request.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero,
            };
            request.Headers.Pragma.ParseAdd("no-cache");
            return client.Send(request);
        }, timeout);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerDailySalesDetailSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("Mobile owner daily sales detail response was empty.");
    }

    public MobileOwnerSalesPeriodDetailSnapshot LoadMobileOwnerSalesPeriodDetail(
        string periodKey,
        string anchorLocalDate,
        string deviceToken,
        TimeSpan? timeout = null)
    {
        // Both path segments are escaped separately before they are joined into the route.
        var encodedPeriodKey = Uri.EscapeDataString(periodKey ?? string.Empty);
        var encodedAnchorLocalDate = Uri.EscapeDataString(anchorLocalDate ?? string.Empty);
        using HttpResponseMessage response = Send(client =>
        {
            string query = $"?_refresh={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"api/mobile-owner/sales/period/{encodedPeriodKey}/{encodedAnchorLocalDate}{query}");
            request.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero,
            };
            request.Headers.Pragma.ParseAdd("no-cache");
            return client.Send(request);
        }, timeout);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerSalesPeriodDetailSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("Mobile owner period sales detail response was empty.");
    }


    public MobileOwnerProductOrderBoardSnapshot LoadMobileOwnerProductOrderBoard(
        string deviceToken,
        bool forceRefresh = false,
        TimeSpan? timeout = null,
        MobileOwnerProductOrderQuery? query = null)
    {
        // The forceRefresh argument can only switch refreshing on. For example, a query with
        // ForceRefresh false plus forceRefresh true yields a copy with ForceRefresh true, while
        // forceRefresh false never clears a query's own true.
        MobileOwnerProductOrderQuery effectiveQuery = query ??
            new MobileOwnerProductOrderQuery(ForceRefresh: forceRefresh);
        if (forceRefresh && !effectiveQuery.ForceRefresh)
        {
            // A with-expression makes a new record, so the caller's query object is not modified.
            effectiveQuery = effectiveQuery with { ForceRefresh = true };
        }
        using HttpResponseMessage response = Send(client =>
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "api/mobile-owner/product-orders" + BuildMobileOwnerProductOrderQueryString(effectiveQuery));
            request.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            // Cache-suppressing headers follow the effective query's flag, so a caller's query
            // with ForceRefresh true gets them even when the forceRefresh argument is false.
            if (effectiveQuery.ForceRefresh)
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true,
                    MaxAge = TimeSpan.Zero,
                };
                request.Headers.Pragma.ParseAdd("no-cache");
            }

            return client.Send(request);
        }, timeout);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MobileOwnerProductOrderBoardSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("모바일 상품주문 응답이 비어 있습니다.");
    }

    private static string BuildMobileOwnerProductOrderQueryString(MobileOwnerProductOrderQuery query)
    {
        var parts = new List<string>();
        // Refresh parameters come first, then filters in a fixed order. For example, ForceRefresh
        // true, OrderKind "x" and Limit 50 give
        // "?forceRefresh=true&_refresh=<ms>&orderKind=x&limit=50".
        if (query.ForceRefresh)
        {
            parts.Add("forceRefresh=true");
            parts.Add($"_refresh={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        }

        // Statuses and OrderIds are sent as single trimmed strings, escaped as a whole. A comma or
        // other separator inside them is escaped and passed through as part of the value.
        AddQueryItem(parts, "statuses", query.Statuses);
        AddQueryItem(parts, "orderKind", query.OrderKind);
        AddQueryItem(parts, "orderIds", query.OrderIds);
        AddQueryItem(parts, "orderedSinceUtc", query.OrderedSinceUtc);
        AddQueryItem(parts, "orderedUntilUtc", query.OrderedUntilUtc);
        if (query.NewestFirst.HasValue)
        {
            // bool.ToString gives "True" or "False", so it is lowercased to "true" or "false". A
            // null NewestFirst leaves the parameter out.
            parts.Add("newestFirst=" + query.NewestFirst.Value.ToString().ToLowerInvariant());
        }
        // Zero or negative limits are omitted. Positive values are formatted with the invariant
        // culture, so no culture-specific digits or separators get into the URL.
        if (query.Limit > 0)
        {
            parts.Add("limit=" + query.Limit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // When no parameter applies, the result is an empty string with no bare "?", so the path
        // stays "api/mobile-owner/product-orders".
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    private static void AddQueryItem(List<string> items, string name, string? value)
    {
        // Null values are treated as empty, and surrounding whitespace is removed before escaping.
        // For example, " a b " is added as "a%20b", while "   " or null adds nothing.
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        items.Add(name + "=" + Uri.EscapeDataString(normalized));
    }
}
