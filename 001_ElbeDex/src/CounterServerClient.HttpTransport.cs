/*
 * Creates and caches the HttpClient for each connection profile, keeps exponential backoff state
 * for each endpoint, checks server certificates against an optional pinned thumbprint, and reads
 * error details out of server response bodies. CreateHttpClient first enforces the public-only
 * rule, then looks in the shared cache under HttpClientCacheGate. On a miss it builds a handler
 * outside the lock and checks the cache again before storing, so concurrent callers end up with
 * one client per key. The backoff helpers share the static EndpointBackoffs map under
 * EndpointBackoffGate and use Stopwatch timestamps rather than wall-clock time. The remaining
 * helpers normalize seat data, clear cached results and clone profiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Returns one shared client per combination of endpoint, token, pinned thumbprint, timeout and
    /// public-only flag. The timeout part of the key is rounded up to whole seconds with a minimum
    /// of 1, so 2.3 s and 2.7 s both become 3 and 0.2 s becomes 1. Requests whose timeouts round to
    /// the same value share whichever client was created first, along with that client's exact
    /// Timeout.
    /// </summary>
    private HttpClient CreateHttpClient(string endpoint, TimeSpan? timeout = null)
    {
        var requestTimeout = timeout ?? DefaultRequestTimeout;
        var now = DateTime.UtcNow;
        // Spaces are stripped so a pinned value typed as "AB CD" matches "ABCD", the same way
        // ValidateServerCertificate strips the actual thumbprint.
        var expectedThumbprint = (_profile.CertificateThumbprint ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal);
        var requirePublicEndpointAddresses = _profile.RequirePublicEndpointAddresses;
        // The check runs before the cache lookup, so a public-only profile can never receive a
        // cached client for a plain HTTP URL or a URL that carries credentials.
        if (requirePublicEndpointAddresses && !IsSecurePublicTransportEndpoint(endpoint))
        {
            throw new InvalidOperationException(
                "Public store connections require HTTPS without URL credentials.");
        }

        // Include the token and expected certificate because a single running
        // client can switch between site/profile credentials between requests.
        var cacheKey = string.Join('|',
            endpoint.Trim().ToUpperInvariant(),
            _profile.ApiToken ?? string.Empty,
            expectedThumbprint.ToUpperInvariant(),
            Math.Max(1, (int)Math.Ceiling(requestTimeout.TotalSeconds)),
            requirePublicEndpointAddresses ? "PUBLIC-ONLY" : "ANY-ADDRESS");
        // Fast path for a cache hit. The handler is built outside the lock, so two threads that
        // both miss may each build one; the second lookup below settles which client is kept.
        lock (HttpClientCacheGate)
        {
            if (HttpClientsByProfile.TryGetValue(cacheKey, out var existingClient))
            {
                HttpClientLastUsedAtUtc[cacheKey] = now;
                return existingClient;
            }
        }

        // Redirects are not followed, so a response can only come from the configured endpoint.
        // The certificate callback captures this profile's thumbprint, which means the client is
        // tied to it, and that is why the thumbprint is part of the cache key.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(45),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    ValidateServerCertificate(certificate, expectedThumbprint, errors)
            }
        };
        // With the proxy off, the connect callback is given the endpoint's own host rather than a
        // proxy address, so every connection is opened through
        // PublicEndpointConnectGuard.ConnectAsync.
        if (requirePublicEndpointAddresses)
        {
            handler.UseProxy = false;
            handler.ConnectCallback = PublicEndpointConnectGuard.ConnectAsync;
        }
        // The Uri constructor throws when the endpoint is not an absolute URI, so a malformed
        // endpoint fails here, before anything is cached.
        var client = new HttpClient(new EndpointSendAttemptTrackingHandler(handler))
        {
            BaseAddress = new Uri(endpoint, UriKind.Absolute),
            Timeout = requestTimeout
        };
        client.DefaultRequestHeaders.Add("X-PcCafe-Token", _profile.ApiToken);

        lock (HttpClientCacheGate)
        {
            // Another thread stored a client for this key while ours was being built. The new
            // client is disposed and the stored one returned, so all callers share one instance.
            if (HttpClientsByProfile.TryGetValue(cacheKey, out var existingClient))
            {
                client.Dispose();
                HttpClientLastUsedAtUtc[cacheKey] = DateTime.UtcNow;
                return existingClient;
            }

            HttpClientsByProfile[cacheKey] = client;
            HttpClientLastUsedAtUtc[cacheKey] = DateTime.UtcNow;
            // The key just added is passed as protected so trimming can never evict the client
            // that is about to be returned.
            TrimHttpClientCacheUnsafe(cacheKey, DateTime.UtcNow);
            return client;
        }
    }

    /// <summary>
    /// The caller must hold HttpClientCacheGate. Orphaned timestamps are dropped first. If the
    /// cache is still over MaxHttpClientCacheEntries, the method removes exactly the overflow
    /// count: first entries idle for at least HttpClientCacheEvictionIdleAge, oldest first, then
    /// any others, oldest first. For example, a maximum of 4 with 6 entries removes 2. An entry
    /// with no timestamp counts as DateTime.MinValue, which makes it the oldest.
    /// </summary>
    private static void TrimHttpClientCacheUnsafe(string protectedKey, DateTime utcNow)
    {
        foreach (var key in HttpClientLastUsedAtUtc.Keys
            .Where(key => !HttpClientsByProfile.ContainsKey(key))
            .ToList())
        {
            HttpClientLastUsedAtUtc.Remove(key);
        }

        var overflow = HttpClientsByProfile.Count - MaxHttpClientCacheEntries;
        if (overflow <= 0)
        {
            return;
        }

        var removalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in HttpClientsByProfile.Keys
            .Where(key => !string.Equals(key, protectedKey, StringComparison.OrdinalIgnoreCase))
            .Select(key => new
            {
                Key = key,
                LastUsedAtUtc = HttpClientLastUsedAtUtc.TryGetValue(key, out var lastUsedAt)
                    ? lastUsedAt
                    : DateTime.MinValue
            })
            .Where(candidate => utcNow - candidate.LastUsedAtUtc >= HttpClientCacheEvictionIdleAge)
            .OrderBy(candidate => candidate.LastUsedAtUtc))
        {
            removalKeys.Add(candidate.Key);
            if (removalKeys.Count >= overflow)
            {
                break;
            }
        }

        // This second pass runs only when too few idle entries existed. It evicts recently used
        // clients too, so the cache limit is a hard cap apart from the protected key.
        if (removalKeys.Count < overflow)
        {
            foreach (var candidate in HttpClientsByProfile.Keys
                .Where(key => !string.Equals(key, protectedKey, StringComparison.OrdinalIgnoreCase) &&
                              !removalKeys.Contains(key))
                .Select(key => new
                {
                    Key = key,
                    LastUsedAtUtc = HttpClientLastUsedAtUtc.TryGetValue(key, out var lastUsedAt)
                        ? lastUsedAt
                        : DateTime.MinValue
                })
                .OrderBy(candidate => candidate.LastUsedAtUtc))
            {
                removalKeys.Add(candidate.Key);
                if (removalKeys.Count >= overflow)
                {
                    break;
                }
            }
        }

        foreach (var key in removalKeys)
        {
            HttpClientsByProfile.Remove(key);
            HttpClientLastUsedAtUtc.Remove(key);
        }
    }

    /// <summary>
    /// An endpoint is ready when it has no backoff entry or when its retry deadline has passed. A
    /// reset entry has a deadline of 0, which is always in the past.
    /// </summary>
    private static bool IsEndpointReady(string endpoint)
    {
        var now = Stopwatch.GetTimestamp();
        lock (EndpointBackoffGate)
        {
            return !EndpointBackoffs.TryGetValue(endpoint, out var state) || now >= state.RetryAfterTimestamp;
        }
    }

    /// <summary>
    /// An entry is created even on a first success so that LastSuccessTimestamp is recorded;
    /// MarkEndpointFailure uses it to ignore failures from requests that started earlier. Math.Max
    /// keeps that timestamp from moving backwards when successes finish out of order.
    /// </summary>
    private static void MarkEndpointSuccess(string endpoint)
    {
        var now = Stopwatch.GetTimestamp();
        lock (EndpointBackoffGate)
        {
            if (!EndpointBackoffs.TryGetValue(endpoint, out var state))
            {
                TrimEndpointBackoffsUnsafe(reserveOneSlot: true);
                state = new EndpointBackoffState();
                EndpointBackoffs[endpoint] = state;
            }
            state.FailureCount = 0;
            state.RetryAfterTimestamp = 0;
            state.LastSuccessTimestamp = Math.Max(state.LastSuccessTimestamp, now);
        }
    }

    /// <summary>
    /// Finds the earliest pending retry deadline among the given endpoints and converts the
    /// remaining Stopwatch ticks to a TimeSpan. Endpoints with no entry or with a cleared deadline
    /// are not considered. The result is zero when no deadline was found or when the earliest one
    /// has already passed.
    /// </summary>
    private static TimeSpan GetShortestEndpointRetryDelay(IEnumerable<string> endpoints)
    {
        var now = Stopwatch.GetTimestamp();
        var nextAvailableAt = 0L;
        lock (EndpointBackoffGate)
        {
            foreach (var endpoint in endpoints)
            {
                if (EndpointBackoffs.TryGetValue(endpoint, out var state) &&
                    state.RetryAfterTimestamp > 0 &&
                    (nextAvailableAt == 0 || state.RetryAfterTimestamp < nextAvailableAt))
                {
                    nextAvailableAt = state.RetryAfterTimestamp;
                }
            }
        }

        if (nextAvailableAt == 0 || nextAvailableAt <= now)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds((double)(nextAvailableAt - now) / Stopwatch.Frequency);
    }

    /// <summary>
    /// An attempt that started before the last counted failure or the last success is ignored. As a
    /// result, a burst of concurrent requests failing during one outage raises the count once, and
    /// a slow, stale failure cannot undo a newer success. A brand-new entry skips this check.
    /// </summary>
    private static void MarkEndpointFailure(string endpoint, long attemptStartedTimestamp)
    {
        lock (EndpointBackoffGate)
        {
            if (!EndpointBackoffs.TryGetValue(endpoint, out var state))
            {
                TrimEndpointBackoffsUnsafe(reserveOneSlot: true);
                state = new EndpointBackoffState();
                EndpointBackoffs[endpoint] = state;
            }
            else if (attemptStartedTimestamp < Math.Max(state.LastCountedFailureTimestamp, state.LastSuccessTimestamp))
            {
                // A slower request that began before a later success/failure must
                // not push an already-proven-good endpoint into backoff.
                return;
            }

            // The count stops at 6, so the delay is base × 2^(n−1): 1, 2, 4, 8, 16 and then 32
            // times EndpointBackoffBase. It never goes above EndpointBackoffMax.
            state.FailureCount = Math.Min(state.FailureCount + 1, 6);
            var delaySeconds = Math.Min(
                EndpointBackoffMax.TotalSeconds,
                EndpointBackoffBase.TotalSeconds * Math.Pow(2, state.FailureCount - 1));
            state.RetryAfterTimestamp = AddDurationToStopwatchTimestamp(TimeSpan.FromSeconds(delaySeconds));
            // This timestamp is taken after the deadline is set. Any attempt that began before
            // this moment is treated as stale by the check above.
            state.LastCountedFailureTimestamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// The caller must hold EndpointBackoffGate. reserveOneSlot makes room for the entry the caller
    /// is about to insert. Entries whose deadline has passed, including reset ones at 0, go first,
    /// earliest first. Only if that is not enough are entries still in backoff removed, again
    /// earliest deadline first.
    /// </summary>
    private static void TrimEndpointBackoffsUnsafe(bool reserveOneSlot)
    {
        var overflow = EndpointBackoffs.Count - MaxEndpointBackoffEntries + (reserveOneSlot ? 1 : 0);
        if (overflow <= 0)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        var removalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in EndpointBackoffs
            .Where(pair => pair.Value.RetryAfterTimestamp <= now)
            .OrderBy(pair => pair.Value.RetryAfterTimestamp))
        {
            removalKeys.Add(pair.Key);
            if (removalKeys.Count >= overflow)
            {
                break;
            }
        }

        if (removalKeys.Count < overflow)
        {
            foreach (var pair in EndpointBackoffs
                .Where(pair => !removalKeys.Contains(pair.Key))
                .OrderBy(pair => pair.Value.RetryAfterTimestamp))
            {
                removalKeys.Add(pair.Key);
                if (removalKeys.Count >= overflow)
                {
                    break;
                }
            }
        }

        foreach (var key in removalKeys)
        {
            EndpointBackoffs.Remove(key);
        }
    }

    /// <summary>
    /// Converts a duration to Stopwatch ticks and adds it to now, saturating at long.MaxValue
    /// instead of overflowing. For example, 1.5 s at a frequency of 10,000,000 ticks per second
    /// adds 15,000,000 ticks. A zero or negative duration returns the current timestamp.
    /// </summary>
    private static long AddDurationToStopwatchTimestamp(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return Stopwatch.GetTimestamp();
        }

        var ticksAsDouble = duration.TotalSeconds * Stopwatch.Frequency;
        var ticks = ticksAsDouble >= long.MaxValue
            ? long.MaxValue
            : (long)Math.Ceiling(ticksAsDouble);
        var now = Stopwatch.GetTimestamp();
        return long.MaxValue - now > ticks ? now + ticks : long.MaxValue;
    }

    /// <summary>
    /// With no pinned thumbprint, the result is the standard chain and name validation outcome.
    /// With a pinned thumbprint, only a case- and space-insensitive thumbprint match decides, and
    /// the reported SslPolicyErrors are not consulted, so a self-signed certificate with the pinned
    /// thumbprint is accepted. A missing certificate is always rejected.
    /// </summary>
    internal static bool ValidateServerCertificate(
        X509Certificate? certificate,
        string expectedThumbprint,
        SslPolicyErrors errors)
    {
        if (certificate is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedThumbprint))
        {
            return errors == SslPolicyErrors.None;
        }

        string actualThumbprint;
        if (certificate is X509Certificate2 typedCertificate)
        {
            actualThumbprint = typedCertificate.Thumbprint ?? string.Empty;
        }
        else
        {
            // A base X509Certificate is copied into an X509Certificate2 only to read its
            // Thumbprint. The copy is disposed when this block ends.
            using var importedCertificate = new X509Certificate2(certificate);
            actualThumbprint = importedCertificate.Thumbprint ?? string.Empty;
        }

        return string.Equals(
            actualThumbprint.Replace(" ", string.Empty, StringComparison.Ordinal),
            expectedThumbprint,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The currently active endpoint is tried first. Profile endpoints follow in their configured
    /// order, with case-insensitive duplicates skipped. In public-only mode the filter also applies
    /// to the active endpoint, so it can be dropped from the list.
    /// </summary>
    private List<string> BuildEndpointList()
    {
        var endpoints = new List<string>();
        if (!string.IsNullOrWhiteSpace(_activeEndpoint))
        {
            endpoints.Add(_activeEndpoint);
        }

        foreach (var endpoint in _profile.Endpoints)
        {
            if (!endpoints.Contains(endpoint, StringComparer.OrdinalIgnoreCase))
            {
                endpoints.Add(endpoint);
            }
        }

        return _profile.RequirePublicEndpointAddresses
            ? endpoints.Where(IsSecurePublicTransportEndpoint).ToList()
            : endpoints;
    }

    private static bool IsSecurePublicTransportEndpoint(string endpoint)
    {
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Returns true only for a JSON object whose string "code" equals expectedCode exactly.
    /// currentStatus is filled, after normalization, only when a string "currentStatus" is present;
    /// otherwise it stays empty even on a match. An empty body or malformed JSON returns false
    /// rather than throwing.
    /// </summary>
    internal static bool TryReadConditionalSaveConflict(
        string? responseBody,
        string expectedCode,
        out string currentStatus)
    {
        currentStatus = string.Empty;
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("code", out var codeElement) ||
                codeElement.ValueKind != JsonValueKind.String ||
                !string.Equals(codeElement.GetString(), expectedCode, StringComparison.Ordinal))
            {
                return false;
            }

            if (document.RootElement.TryGetProperty("currentStatus", out var statusElement) &&
                statusElement.ValueKind == JsonValueKind.String)
            {
                currentStatus = ProductConditionalSave.NormalizeOrderStatus(statusElement.GetString());
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back when the body yields no message, such as an empty body or a JSON object without
    /// any recognized field.
    /// </summary>
    private static string CreateServerErrorMessage(string fallbackMessage, string? responseBody)
    {
        var message = ExtractServerErrorMessage(responseBody);
        return string.IsNullOrWhiteSpace(message) ? fallbackMessage : message;
    }

    /// <summary>
    /// Reads the body synchronously on failure. The fallback text carries the numeric status, for
    /// example "(HTTP 503)", and is used only when the body yields no message.
    /// </summary>
    private static void EnsureIotResponseSuccess(HttpResponseMessage response, string fallbackMessage)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        throw new InvalidOperationException(
            CreateServerErrorMessage($"{fallbackMessage} (HTTP {(int)response.StatusCode})", responseBody));
    }

    /// <summary>
    /// Only a 409 response whose code and retryAfterUtc both check out becomes
    /// RfGuestSeatAutomationProtectedException. Any other conflict simply returns, so the caller's
    /// normal status handling applies.
    /// </summary>
    private static void ThrowIfRfGuestSeatAutomationProtected(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.Conflict)
        {
            return;
        }

        var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (!root.TryGetProperty("code", out var codeElement) ||
                !string.Equals(codeElement.GetString(), "rf-guest-seat-control-cooldown", StringComparison.Ordinal) ||
                !root.TryGetProperty("retryAfterUtc", out var retryAfterElement) ||
                !DateTime.TryParse(
                    retryAfterElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var retryAfterUtc))
            {
                return;
            }

            // Raised inside the try block, but the catch handles only JsonException, so this
            // exception reaches the caller. The fixed Korean text is used only if the body yields
            // no message.
            throw new RfGuestSeatAutomationProtectedException(
                CreateServerErrorMessage("손님 실링팬 수동 제어 보호시간 동안 자동제어를 중지합니다.", responseBody),
                retryAfterUtc);
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// A JSON body is reduced to its message through the JsonElement overload. That message is then
    /// passed through this method again, so a message that is itself JSON is unwrapped:
    /// {"error":"{\"detail\":\"x\"}"} gives "x". A non-JSON body is returned trimmed and cut to
    /// 1000 characters.
    /// </summary>
    private static string ExtractServerErrorMessage(string? responseBody)
    {
        var text = (responseBody ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var message = ExtractServerErrorMessage(document.RootElement);
            return !string.IsNullOrWhiteSpace(message)
                ? ExtractServerErrorMessage(message) is { Length: > 0 } nested ? nested : message
                : string.Empty;
        }
        catch (JsonException)
        {
            return text.Length > 1000 ? text[..1000] : text;
        }
    }

    /// <summary>
    /// Returns a top-level string property from a JSON object body. Any other shape, a non-string
    /// value or malformed JSON yields an empty string.
    /// </summary>
    private static string ExtractServerResponseProperty(string? responseBody, string propertyName)
    {
        var text = (responseBody ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(propertyName))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(propertyName, out var property) &&
                property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A bare JSON string is returned as is. For an object, the fields detail, error, message and
    /// title are checked in that order, and the first one holding non-blank text, directly or in a
    /// nested object, wins. For example, {"error":{"message":"x"},"title":"y"} gives "x". Arrays
    /// and numbers are skipped.
    /// </summary>
    private static string ExtractServerErrorMessage(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            return element.GetString() ?? string.Empty;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var name in new[] { "detail", "error", "message", "title" })
        {
            if (!element.TryGetProperty(name, out var property))
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.String)
            {
                var text = property.GetString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            if (property.ValueKind == JsonValueKind.Object)
            {
                var nested = ExtractServerErrorMessage(property);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Both catalog variants and their entity tags are cleared under one lock, so no entity tag is
    /// left behind without the catalog it belongs to.
    /// </summary>
    private void InvalidateProductCatalogCache()
    {
        lock (_productCatalogCacheGate)
        {
            _cachedProductCatalog = null;
            _cachedProductCatalogEntityTag = string.Empty;
            _cachedCustomerOrderProductCatalog = null;
            _cachedCustomerOrderProductCatalogEntityTag = string.Empty;
        }
    }

    private void InvalidateTimeCouponCache()
    {
        lock (_timeCouponCacheGate)
        {
            _cachedTimeCoupons = null;
            _cachedTimeCouponsEntityTag = string.Empty;
        }
    }

    private void InvalidateProductOrderHistoryCache()
    {
    }

    /// <summary>
    /// The PC number is trimmed, so " 12 " and "12" clear the same entry. Clearing a specific PC
    /// also removes the entry stored under the empty scope.
    /// </summary>
    private void InvalidatePcMessageCache(string? pcNumber = null)
    {
        var scope = string.IsNullOrWhiteSpace(pcNumber) ? string.Empty : pcNumber.Trim();
        lock (_pcMessageCacheGate)
        {
            _pcMessageCacheByScope.Remove(scope);
            if (!string.IsNullOrWhiteSpace(scope))
            {
                _pcMessageCacheByScope.Remove(string.Empty);
            }
        }
    }

    internal static SeatLayoutSnapshot NormalizeSeatLayoutForTransfer(SeatLayoutSnapshot seat)
    {
        return seat with
        {
            PcNumber = InputSecurity.NormalizeIdentifier(seat.PcNumber, 64, "-"),
            RemainingTime = NormalizeSeatTransferText(seat.RemainingTime, 80),
            CurrentGame = NormalizeSeatTransferText(seat.CurrentGame, MaxSeatRuntimeTextLength),
            Status = NormalizeSeatTransferText(seat.Status, 40),
            IPAddress = NormalizeSeatTransferText(seat.IPAddress, 255),
            SwapIPAddress = NormalizeSeatNetworkAddress(seat.SwapIPAddress),
            GatewayAddress = NormalizeSeatNetworkAddress(seat.GatewayAddress),
            LoginLineMode = LoginLineModes.Normalize(seat.LoginLineMode),
            LoginImageName = NormalizeSeatTransferText(seat.LoginImageName, MaxSeatShortTextLength),
            LoginImageUpdatedAt = NormalizeSeatTransferText(seat.LoginImageUpdatedAt, 80),
            CurrentUserName = NormalizeSeatTransferText(seat.CurrentUserName, 120),
            MemberId = InputSecurity.NormalizeMemberIdentifier(seat.MemberId, 100),
            BirthDate = NormalizeSeatTransferText(seat.BirthDate, 40),
            MembershipGrade = NormalizeSeatTransferText(seat.MembershipGrade, 80),
            Age = NormalizeSeatTransferText(seat.Age, 40),
            EntryTime = NormalizeSeatTransferText(seat.EntryTime, 80),
            UsageDuration = NormalizeSeatTransferText(seat.UsageDuration, 80),
            ServiceTime = NormalizeSeatTransferText(seat.ServiceTime, 80),
            PauseTime = NormalizeSeatTransferText(seat.PauseTime, 80),
            TodayOrderAmount = NormalizeSeatTransferText(seat.TodayOrderAmount, 80),
            PaidGameDuration = NormalizeSeatTransferText(seat.PaidGameDuration, 80),
            PaidGameDeduction = NormalizeSeatTransferText(seat.PaidGameDeduction, MaxSeatRuntimeTextLength),
            ProductPurchaseDeduction = NormalizeSeatTransferText(seat.ProductPurchaseDeduction, MaxSeatRuntimeTextLength),
            WeekdayDeduction = NormalizeSeatTransferText(seat.WeekdayDeduction, MaxSeatRuntimeTextLength),
            SeatDeduction = NormalizeSeatTransferText(seat.SeatDeduction, MaxSeatRuntimeTextLength),
            PaidGameHistory = NormalizeSeatTransferText(seat.PaidGameHistory, MaxSeatPaidGameHistoryLength, allowLineBreaks: true),
            RunningProcesses = NormalizeSeatTransferText(seat.RunningProcesses, MaxSeatRunningProcessesLength, allowLineBreaks: true),
            GameUsageInfo = NormalizeSeatControlTransferText(seat.GameUsageInfo, MaxSeatRuntimeTextLength),
            AssignedSpaceName = NormalizeSeatTransferText(seat.AssignedSpaceName, MaxSeatShortTextLength),
            AssignedSpaceType = NormalizeSeatTransferText(seat.AssignedSpaceType, 80),
            TeamRoomGroupName = NormalizeSeatTransferText(seat.TeamRoomGroupName, MaxSeatShortTextLength),
            LastClientSyncAtUtc = NormalizeSeatTransferText(seat.LastClientSyncAtUtc, 80),
            LoginImageAssetId = InputSecurity.NormalizeIdentifier(seat.LoginImageAssetId, 120),
            LoginImageContentHash = InputSecurity.NormalizeIdentifier(seat.LoginImageContentHash, MaxSeatShortTextLength),
            LoginImageContentType = NormalizeSeatTransferText(seat.LoginImageContentType, 80),
            SeatType = NormalizeSeatTransferText(seat.SeatType, 80),
            LockAutoSettlementAtUtc = NormalizeSeatTransferText(seat.LockAutoSettlementAtUtc, 80),
            LockImageName = NormalizeSeatTransferText(seat.LockImageName, MaxSeatShortTextLength),
            LockImageUpdatedAt = NormalizeSeatTransferText(seat.LockImageUpdatedAt, 80),
            LockImageAssetId = InputSecurity.NormalizeIdentifier(seat.LockImageAssetId, 120),
            LockImageContentHash = InputSecurity.NormalizeIdentifier(seat.LockImageContentHash, MaxSeatShortTextLength),
            LockImageContentType = NormalizeSeatTransferText(seat.LockImageContentType, 80),
            ReservedLockImageName = NormalizeSeatTransferText(seat.ReservedLockImageName, MaxSeatShortTextLength),
            ReservedLockImageUpdatedAt = NormalizeSeatTransferText(seat.ReservedLockImageUpdatedAt, 80),
            ReservedLockImageAssetId = InputSecurity.NormalizeIdentifier(seat.ReservedLockImageAssetId, 120),
            ReservedLockImageContentHash = InputSecurity.NormalizeIdentifier(seat.ReservedLockImageContentHash, MaxSeatShortTextLength),
            ReservedLockImageContentType = NormalizeSeatTransferText(seat.ReservedLockImageContentType, 80)
        };
    }

    private static string NormalizeSeatTransferText(string? value, int maxLength, bool allowLineBreaks = false)
        => InputSecurity.NormalizePlainText(value, maxLength, allowLineBreaks);

    /// <summary>
    /// The text is cleaned with no length limit first, so the cap is applied only by
    /// TruncatePreservingControlMarkers and not by plain-text truncation.
    /// </summary>
    private static string NormalizeSeatControlTransferText(string? value, int maxLength)
        => SeatSessionControlMarkers.TruncatePreservingControlMarkers(
            InputSecurity.NormalizePlainText(value, int.MaxValue, allowLineBreaks: true),
            maxLength);

    private static string NormalizeSeatNetworkAddress(string? value)
    {
        var normalized = NormalizeSeatTransferText(value, 255);
        return string.IsNullOrWhiteSpace(normalized) ? "0.0.0.0" : normalized;
    }

    /// <summary>
    /// The list properties are copied with ToList, so changes to the clone's lists do not reach the
    /// source profile. Properties that are not listed here keep their defaults in the clone.
    /// </summary>
    private static LocalServerConnectionProfile CloneProfile(LocalServerConnectionProfile profile)
    {
        return new LocalServerConnectionProfile
        {
            Port = profile.Port,
            ApiToken = profile.ApiToken,
            CertificateThumbprint = profile.CertificateThumbprint,
            LocalNetworkOnly = profile.LocalNetworkOnly,
            ExternalAccessEnabled = profile.ExternalAccessEnabled,
            AllowedExternalIpAddresses = profile.AllowedExternalIpAddresses.ToList(),
            Endpoints = profile.Endpoints.ToList(),
            PublicApiKey = profile.PublicApiKey,
            RequirePublicEndpointAddresses = profile.RequirePublicEndpointAddresses
        };
    }

    /// <summary>
    /// Blocks on the GET request. The request delegate is given to SendCustomerPushRequest, which
    /// supplies the client.
    /// </summary>
    public JsonObject LoadCustomerPushRecipients()
        => SendCustomerPushRequest(client => client.GetAsync("api/reward-marketing/push-members").GetAwaiter().GetResult());

    /// <summary>
    /// The request body is serialized with the shared SerializerOptions, and the call blocks until
    /// the POST completes.
    /// </summary>
    public JsonObject SendCustomerPush(JsonObject request)
        => SendCustomerPushRequest(client => client.PostAsJsonAsync("api/reward-marketing/push", request, SerializerOptions).GetAwaiter().GetResult());
}
