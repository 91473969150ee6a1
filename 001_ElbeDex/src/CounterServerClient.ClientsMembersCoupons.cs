/*
 * Wraps the server's REST endpoints for the counter board layout, seats, client screens and
 * processes, heartbeats, client actions, members, rate plans, time coupons, kiosk tickets, the
 * billing policy and client operation settings. Most methods are synchronous: they hand a lambda
 * to Send, which gives it the HttpClient and returns the response, then block on the JSON read.
 * Where a method checks for it, 404 becomes null, false or a placeholder, while any other
 * non-success status throws; a null JSON body becomes an empty list or a default object. Time
 * coupons (default query only) and client operation settings keep an ETag-tagged copy under a lock
 * and return it on 304. Screen frames and process snapshots go through SendAsync with a
 * cancellation token instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElbeDex;

// ── HTTP client implementation for server communication ────────────────────

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Uses a 15 second timeout. A 404 and a null body both give the same snapshot built from false
    /// and two empty strings, so callers never receive null here; other failures throw from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public CounterBoardLayoutSnapshot LoadCounterBoardLayout()
    {
        using HttpResponseMessage response = Send(client => client.GetAsync("api/counter-board/layout").GetAwaiter().GetResult(), requestTimeout: TimeSpan.FromSeconds(15));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new CounterBoardLayoutSnapshot(false, string.Empty, string.Empty);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterBoardLayoutSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new CounterBoardLayoutSnapshot(false, string.Empty, string.Empty);
    }

    /// <summary>
    /// The query flag is sent only when allowWidgetRemoval is true. A 404 returns false rather than
    /// throwing, any other non-success status throws, and true means the PUT succeeded within its
    /// 20 second timeout.
    /// </summary>
    public bool SaveCounterBoardLayout(CounterBoardLayoutSnapshot snapshot, bool allowWidgetRemoval = false)
    {
        string requestUri = allowWidgetRemoval
            ? "api/counter-board/layout?allowWidgetRemoval=true"
            : "api/counter-board/layout";
        using HttpResponseMessage response = Send(client => client.PutAsJsonAsync(requestUri, snapshot, SerializerOptions).GetAwaiter().GetResult(), requestTimeout: TimeSpan.FromSeconds(20));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    public SeatLayoutSnapshot LoadSeatLayout(string pcNumber)
    {
        // A null pcNumber becomes an empty string, so the request goes to "api/seats/" with no
        // identifier; escaping keeps characters such as '/' or '?' inside the path segment.
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        using var response = Send(client => client.GetAsync($"api/seats/{encodedPcNumber}").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // Null here means the server answered 404; a 2xx response whose body deserializes to
            // null also yields null.
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatLayoutSnapshot>(SerializerOptions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Unlike the seat lookup, there is no 404 branch: any non-success status throws, and only a
    /// null body becomes an empty list.
    /// </summary>
    public IReadOnlyList<ClientHardwareInventorySnapshot> LoadClientHardwareInventory()
    {
        using var response = Send(client => client.GetAsync("api/seats/hardware-inventory").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<ClientHardwareInventorySnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<ClientHardwareInventorySnapshot>();
    }

    /// <summary>
    /// Same pattern as the hardware inventory: non-success throws, a null body gives an empty list.
    /// </summary>
    public IReadOnlyList<SeatAudioDeviceInventorySnapshot> LoadSeatAudioDeviceInventory()
    {
        using var response = Send(client => client.GetAsync("api/seats/audio-devices").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SeatAudioDeviceInventorySnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<SeatAudioDeviceInventorySnapshot>();
    }

    public async Task<ClientScreenFrameSnapshot> LoadClientScreenFrameAsync(string pcNumber, int maxWidth, int quality, int targetHeight, CancellationToken cancellationToken = default)
    {
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        // Each value is clamped before it goes into the query and formatted with the invariant
        // culture, so digits never depend on the local culture. For example maxWidth 4000, quality
        // 10 and targetHeight -5 are sent as maxWidth=1920&quality=35&targetHeight=0.
        var requestUri = $"api/client-screen-frames/{encodedPcNumber}?maxWidth={Math.Clamp(maxWidth, 120, 1920).ToString(System.Globalization.CultureInfo.InvariantCulture)}&quality={Math.Clamp(quality, 35, 85).ToString(System.Globalization.CultureInfo.InvariantCulture)}&targetHeight={Math.Clamp(targetHeight, 0, 1080).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // The lambda receives SendAsync's token, and the caller's token also reaches the JSON read
        // below, so cancellation can stop either the request or the body read. The timeout is 5
        // seconds.
        using var response = await SendAsync(
            (client, token) => client.GetAsync(requestUri, token),
            requestTimeout: TimeSpan.FromSeconds(5),
            cancellationToken: cancellationToken,
            false,
            false).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClientScreenFrameSnapshot>(SerializerOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ClientProcessListSnapshot> LoadClientProcessSnapshotAsync(string pcNumber, CancellationToken cancellationToken = default)
    {
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        // Same shape as the screen frame loader with a 6 second timeout; 404 yields null and other
        // failures throw.
        using var response = await SendAsync(
            (client, token) => client.GetAsync($"api/client-process-snapshots/{encodedPcNumber}", token),
            requestTimeout: TimeSpan.FromSeconds(6),
            cancellationToken: cancellationToken,
            false,
            false).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClientProcessListSnapshot>(SerializerOptions, cancellationToken).ConfigureAwait(false);
    }

    public SeatLayoutSnapshot SendClientSeatHeartbeat(ClientSeatHeartbeatRequest request)
    {
        // Posts the heartbeat using the shared ClientHeartbeatRequestTimeout instead of a fixed
        // value, and the reply is read as the seat's current layout.
        using var response = Send(
            client => client.PostAsJsonAsync("api/client-heartbeat", request, SerializerOptions).GetAwaiter().GetResult(),
            ClientHeartbeatRequestTimeout,
            false,
            true);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatLayoutSnapshot>(SerializerOptions).GetAwaiter().GetResult();
    }

    public ClientActionRealtimeResponse InvokeClientAction(ClientActionRealtimeRequest request)
    {
        // A blank RequestId is replaced by a fresh GUID in "N" form, 32 hex digits without
        // hyphens; a given id is only trimmed, so the caller can match the response against it.
        var requestId = string.IsNullOrWhiteSpace(request.RequestId)
            ? Guid.NewGuid().ToString("N")
            : request.RequestId.Trim();
        // The record copy forces Type to "request" and trims Action, mapping null to empty; every
        // other field is carried over by the with expression.
        var normalizedRequest = request with { Type = "request", RequestId = requestId, Action = (request.Action ?? string.Empty).Trim() };

        using var response = Send(client => client.PostAsJsonAsync("api/client-actions", normalizedRequest, SerializerOptions).GetAwaiter().GetResult(), requestTimeout: TimeSpan.FromSeconds(5));
        // On failure the response body is read first so the thrown message can include the
        // server's error text along with the numeric status code.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"Client action HTTP fallback failed with HTTP {(int)response.StatusCode}.", errorBody));
        }

        // If the body deserializes to null, a synthetic response is built with type "response",
        // the same request id and action, false, and an explanatory message, and every other field
        // null, so the caller still gets an object it can correlate.
        return response.Content.ReadFromJsonAsync<ClientActionRealtimeResponse>(SerializerOptions).GetAwaiter().GetResult()
               ?? new ClientActionRealtimeResponse(
                   "response",
                   requestId,
                   normalizedRequest.Action,
                   false,
                   "The server did not return a client action response.",
                   null, null, null, null, null, null, null,
                   null, null, null, null,
                   null, null,
                   null, null,
                   null, null, null,
                   null,
                   null, null,
                   null,
                   null, null, null, null, null, null);
    }

    /// <summary>
    /// Loads the full member list; non-success throws and a null body gives an empty list.
    /// </summary>
    public IReadOnlyList<MemberProfileSnapshot> LoadMembers()
    {
        using var response = Send(client => client.GetAsync("api/members").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<MemberProfileSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<MemberProfileSnapshot>();
    }

    public MemberProfileSnapshot LoadMember(string memberId)
    {
        // Plain lookup: a 409 is not treated specially and ends in EnsureSuccessStatusCode
        // throwing.
        return LoadMemberCore(memberId, resolveRenamedId: false);
    }

    public MemberProfileSnapshot LoadMemberForEdit(string memberId)
    {
        // Edit lookup: asks the server to resolve renamed ids and surfaces a rename as
        // MemberRenamedException.
        return LoadMemberCore(memberId, resolveRenamedId: true);
    }

    private MemberProfileSnapshot LoadMemberCore(string memberId, bool resolveRenamedId)
    {
        // The identifier is normalized with a limit of 100 before use; if nothing usable remains,
        // null is returned without any request.
        var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100, "");
        if (string.IsNullOrWhiteSpace(normalizedMemberId))
        {
            return null;
        }

        var query = resolveRenamedId ? "?resolveRenamedId=true" : string.Empty;
        using var response = Send(client => client.GetAsync($"api/members/{Uri.EscapeDataString(normalizedMemberId)}{query}").GetAwaiter().GetResult());
        // This check must run before EnsureSuccessStatusCode, which would otherwise turn the 409
        // into a generic HttpRequestException. A 409 whose body has no non-blank renamedTo
        // property still falls through to that generic throw.
        if (resolveRenamedId && response.StatusCode == HttpStatusCode.Conflict)
        {
            var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var renamedTo = ExtractServerResponseProperty(responseBody, "renamedTo");
            if (!string.IsNullOrWhiteSpace(renamedTo))
            {
                // The exception carries both the normalized old id and the server's new id so the
                // caller can reload under the new one.
                throw new MemberRenamedException(normalizedMemberId, renamedTo);
            }
        }

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult();
    }

    public IReadOnlyList<MemberProfileSnapshot> LoadMemberSummariesByIds(IEnumerable<string> memberIds)
    {
        // A null sequence is treated as empty. Ids are normalized, blanks dropped and duplicates
        // removed ignoring case, keeping the first spelling: normalized values "A1", "a1" and ""
        // send just ["A1"].
        var normalizedMemberIds = (memberIds ?? Array.Empty<string>())
            .Select(memberId => InputSecurity.NormalizeMemberIdentifier(memberId, 100, ""))
            .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Returns early so an empty id list never costs a round trip.
        if (normalizedMemberIds.Count == 0)
        {
            return Array.Empty<MemberProfileSnapshot>();
        }

        using var response = Send(client => client.PostAsJsonAsync("api/members/summaries/query", normalizedMemberIds, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<MemberProfileSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<MemberProfileSnapshot>();
    }

    public MemberProfileQueryResult QueryMembers(MemberProfileQueryRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync("api/members/query", request, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // When the body is null, an empty page is synthesized from the request: total 0, page
        // number at least 1, page size clamped to 1..200. PageNumber 0 with PageSize 500 gives
        // page 1 of size 200.
        return response.Content.ReadFromJsonAsync<MemberProfileQueryResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new MemberProfileQueryResult(new List<MemberProfileSnapshot>(), 0, Math.Max(1, request.PageNumber), Math.Clamp(request.PageSize, 1, 200), new Dictionary<string, int>(), false, false);
    }

    public int LoadMemberMileageTotalBalance()
    {
        using var response = Send(client => client.GetAsync("api/members/mileage-total").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // The body is read directly as an int, so the server must return a bare JSON number.
        return response.Content.ReadFromJsonAsync<int>(SerializerOptions).GetAwaiter().GetResult();
    }

    public IReadOnlyList<RatePlanSnapshot> LoadRatePlans()
    {
        using var response = Send(client => client.GetAsync("api/rate-plans").GetAwaiter().GetResult());
        // Like the client action path, a failure includes the body in the exception message via
        // CreateServerErrorMessage rather than throwing the bare status error.
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"요금제 목록 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<List<RatePlanSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<RatePlanSnapshot>();
    }

    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCoupons(
        bool includeCompleted = false,
        string ownerType = null,
        string ownerId = null,
        DateTime? purchasedSinceLocal = null,
        DateTime? purchasedUntilLocal = null)
    {
        string cachedEntityTag;
        IReadOnlyList<TimeCouponSnapshot> cachedCoupons;
        // Only the unfiltered query (no completed coupons, owner or date range) uses the cache;
        // any filter bypasses it both for reading and for storing.
        var useDefaultCache = !includeCompleted
            && string.IsNullOrWhiteSpace(ownerType)
            && string.IsNullOrWhiteSpace(ownerId)
            && !purchasedSinceLocal.HasValue
            && !purchasedUntilLocal.HasValue;
        // The cached tag and list are copied out under the lock so the lock is never held during
        // the HTTP call.
        lock (_timeCouponCacheGate)
        {
            cachedEntityTag = _cachedTimeCouponsEntityTag;
            cachedCoupons = _cachedTimeCoupons;
        }

        var requestUri = BuildTimeCouponRequestUri(includeCompleted, ownerType, ownerId, purchasedSinceLocal, purchasedUntilLocal);
        using var response = Send(client =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            // If-None-Match is added only when there is both a non-blank tag and a cached list, so
            // a 304 can always be answered from the cache.
            if (useDefaultCache && !string.IsNullOrWhiteSpace(cachedEntityTag) && cachedCoupons != null)
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", cachedEntityTag);
            }

            return client.Send(request);
        });

        if (useDefaultCache)
        {
            // On 304 the stored list instance itself is returned; callers share it through the
            // read-only interface.
            if (response.StatusCode == HttpStatusCode.NotModified && cachedCoupons != null)
            {
                return cachedCoupons;
            }
        }

        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<List<TimeCouponSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<TimeCouponSnapshot>();
        if (useDefaultCache)
        {
            lock (_timeCouponCacheGate)
            {
                // The cache stores its own copy, so the list returned to this caller and the
                // cached list are separate instances. A missing ETag is stored as empty, which
                // stops the next call from sending If-None-Match.
                _cachedTimeCoupons = result.ToList();
                _cachedTimeCouponsEntityTag = response.Headers.ETag?.ToString() ?? string.Empty;
            }
        }

        return result;
    }

    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForOwner(string ownerType, string ownerId, bool includeCompleted = true)
    {
        // includeCompleted defaults to true here, and a non-blank owner filter means this path
        // never touches the cache.
        return LoadTimeCoupons(includeCompleted, ownerType, ownerId);
    }

    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponPayments(DateTime purchasedSinceLocal, DateTime purchasedUntilLocal)
    {
        // Both dates are always set, so this query always bypasses the cache.
        return LoadTimeCoupons(includeCompleted: true, purchasedSinceLocal: purchasedSinceLocal, purchasedUntilLocal: purchasedUntilLocal);
    }

    private static string BuildTimeCouponRequestUri(
        bool includeCompleted,
        string ownerType,
        string ownerId,
        DateTime? purchasedSinceLocal,
        DateTime? purchasedUntilLocal)
    {
        // Parameters are appended in a fixed order and only when present; includeCompleted true
        // with ownerType " member " gives
        // "api/time-coupons?includeCompleted=true&ownerType=member".
        var parts = new List<string>();
        if (includeCompleted)
        {
            parts.Add("includeCompleted=true");
        }

        if (!string.IsNullOrWhiteSpace(ownerType))
        {
            parts.Add("ownerType=" + Uri.EscapeDataString(ownerType.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(ownerId))
        {
            parts.Add("ownerId=" + Uri.EscapeDataString(ownerId.Trim()));
        }

        if (purchasedSinceLocal.HasValue)
        {
            // Dates use the round-trip "O" format and are escaped, so colons and any offset
            // survive in the query string.
            parts.Add("purchasedSinceLocal=" + Uri.EscapeDataString(purchasedSinceLocal.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));
        }

        if (purchasedUntilLocal.HasValue)
        {
            parts.Add("purchasedUntilLocal=" + Uri.EscapeDataString(purchasedUntilLocal.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));
        }

        return parts.Count == 0 ? "api/time-coupons" : "api/time-coupons?" + string.Join("&", parts);
    }

    public IReadOnlyList<TimeCouponSnapshot> LoadRecentTimeCouponPayments(int hours = 24)
    {
        // The window is clamped to 1..168 hours: 0 becomes 1 and 500 becomes 168.
        var normalizedHours = Math.Clamp(hours, 1, 168);
        using var response = Send(client => client.GetAsync($"api/time-coupons/recent-payments?hours={normalizedHours}").GetAwaiter().GetResult());
        // When the server has no such endpoint (404 or 405), this falls back to the default time
        // coupon query, which returns the cached-eligible list without completed coupons rather
        // than payments within the requested window.
        if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return LoadTimeCoupons();
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<TimeCouponSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<TimeCouponSnapshot>();
    }

    public IReadOnlyList<KioskGuestWaitingTicketSnapshot> LoadKioskGuestWaitingTickets()
    {
        using var response = Send(client => client.GetAsync("api/kiosk-guest-waiting-tickets").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // Non-success throws; a null body gives an empty list.
        return response.Content.ReadFromJsonAsync<List<KioskGuestWaitingTicketSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? new List<KioskGuestWaitingTicketSnapshot>();
    }

    public TimeBillingPolicySnapshot LoadTimeBillingPolicy()
    {
        using var response = Send(client => client.GetAsync("api/time-billing-policy").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // A null body falls back to TimeBillingDefaults.CreateDefaultPolicy instead of returning
        // null.
        return response.Content.ReadFromJsonAsync<TimeBillingPolicySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? TimeBillingDefaults.CreateDefaultPolicy();
    }

    public ClientOperationSettingsSnapshot LoadClientOperationSettings()
    {
        ClientOperationSettingsSnapshot cached;
        string entityTag;
        // The copy taken under the lock pairs the object with the tag stored alongside it, and
        // cached is checked first, so Length is only read on a stored tag.
        lock (_clientOperationSettingsCacheGate)
        {
            cached = _cachedClientOperationSettings;
            entityTag = _cachedClientOperationSettingsEntityTag;
        }

        using var response = Send(client =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/client-operation-settings");
            // This validation header is sent on every settings request, whether or not a cached
            // copy exists.
            request.Headers.TryAddWithoutValidation("X-PcCafe-Admin-Validation", "server-v1");
            if (cached != null && entityTag.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", entityTag);
            }

            return client.Send(request);
        });
        // Unlike time coupons, this cache applies to every call, since the endpoint takes no
        // filters.
        if (response.StatusCode == HttpStatusCode.NotModified && cached != null)
        {
            return cached;
        }

        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<ClientOperationSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? ClientOperationSettingsDefaults.CreateDefaultSettings();
        // The stored result can be the default settings when the body was null; it is cached with
        // whatever ETag came back, or an empty tag if none.
        lock (_clientOperationSettingsCacheGate)
        {
            _cachedClientOperationSettings = result;
            _cachedClientOperationSettingsEntityTag = response.Headers.ETag?.ToString() ?? string.Empty;
        }

        return result;
    }
}
