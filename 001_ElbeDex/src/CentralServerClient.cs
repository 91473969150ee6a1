/*
 * Client for the central server's store-facing HTTP API. It covers automatic customer push, the
 * community news feed, counter-monitoring games and battery preferences, store registration and
 * link checks, notices, member login, and registering this store under a member account. Every
 * call passes a lambda to Send along with a timeout, an optional retry-on-401 flag and an optional
 * token override. The shared _profile is read and changed under _memberStoreRegistrationSync, and
 * it is saved through the profile store before the in-memory copy is updated. Registration must
 * succeed before a link check runs. Member store registration is confirmed by a follow-up login
 * before the new store identity is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Body posted by RecordCentralNoticeView, which sends a fresh instance, so AckGiftAmount is
    /// never set there.
    /// </summary>
    private sealed class CentralNoticeViewRequest
    {
        [JsonPropertyName("ackGiftAmount")]
        public int? AckGiftAmount { get; init; }
    }

    private const int MaxOfflineEndpointEntries = 128;
    /// <summary>
    /// May be null when the client is built from a bare profile, which is why every Save goes
    /// through a null-conditional call.
    /// </summary>
    private readonly CentralServerConnectionProfileStore _profileStore;
    private readonly LocalServerConnectionProfileStore _localProfileStore;
    /// <summary>
    /// Live profile whose store fields are changed in place. Writers first save an updated clone,
    /// then copy the fields over, so a failed Save leaves this object untouched.
    /// </summary>
    private readonly CentralServerConnectionProfile _profile;
    public const int GamePerformanceUploadByteBudget = 1835008;
    private const string MyRecipeSyncLeaseHeader = "X-PcCafe-Sync-Lease";
    private const int MyRecipeThumbnailMaxBytes = 2 * 1024 * 1024;
    private const int MyRecipeMaxLinkedStores = 50;
    private const string MyRecipeLinkedStoresQuery = "linked=1";

    /// <summary>
    /// Sends one automatic customer push request for the bound store through the central server.
    /// </summary>
    public CustomerPushSendResult SendAutomaticCustomerPush(
        CustomerAutomaticPushRequest request,
        LocalServerConnectionProfile local)
    {
        // A null StoreId becomes an empty string, so the length check below rejects it rather than
        // throwing.
        var storeId = (_profile.StoreId ?? "").Trim();
        // The store id must be 1 to 100 characters after trimming, and the local server must have
        // an API token. Any failed precondition is reported like an unavailable server: status 503
        // with no reason.
        if (!IsEnabled || storeId.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(local.ApiToken))
        {
            throw new CustomerAutomaticPushException(503, CustomerPushDeliveryReason.None);
        }
        // This call authenticates with the local server's ApiToken rather than the resolved store
        // token. It has a long 145-second timeout and no retry on 401.
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/stores/" + Uri.EscapeDataString(storeId) + "/customer-push/automatic",
                request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(145),
            retryWithLatestTokenOnUnauthorized: false,
            authenticationTokenOverride: local.ApiToken);
        // On failure the body may name a delivery reason. Anything unreadable or unknown falls
        // back to None, and the HTTP status is kept either way.
        if (!response.IsSuccessStatusCode)
        {
            var reason = CustomerPushDeliveryReason.None;
            try
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Bodies longer than 16384 characters are not parsed, so the reason stays None.
                if (body.Length <= 16384)
                {
                    using var failure = JsonDocument.Parse(body);
                    // IsDefined is needed because Enum.TryParse also accepts numeric text. For
                    // example, "99" parses to an undefined enum value, which is rejected here and
                    // leaves the reason at None.
                    if (failure.RootElement.TryGetProperty("reason", out var reasonElement)
                        && reasonElement.ValueKind == JsonValueKind.String
                        && Enum.TryParse<CustomerPushDeliveryReason>(reasonElement.GetString(), out var parsed)
                        && Enum.IsDefined(parsed))
                    {
                        reason = parsed;
                    }
                }
            }
            catch (JsonException)
            {
                // A malformed central failure body is equivalent to an unknown terminal reason.
            }
            throw new CustomerAutomaticPushException((int)response.StatusCode, reason);
        }
        // A success response with a null JSON body is treated the same as the unavailable case:
        // 503 with no reason.
        return response.Content.ReadFromJsonAsync<CustomerPushSendResult>(SerializerOptions)
            .GetAwaiter().GetResult() ?? throw new CustomerAutomaticPushException(503, CustomerPushDeliveryReason.None);
    }

    /// <summary>
    /// Best-effort read that returns null when the client is disabled, on any non-success status
    /// and on any exception, so callers never see an error.
    /// </summary>
    public CommunityClientNewsFeedSnapshot TryLoadCommunityClientNewsFeed(
        LocalServerConnectionProfile? localProfile = null)
    {
        if (!IsEnabled)
        {
            return null;
        }

        try
        {
            using var response = Send(
                client =>
                {
            // The request message is built inside the lambda so each invocation gets a new one,
            // because an HttpRequestMessage cannot be sent twice. The store id header is added
            // only when a store id is set.
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/community/client-news");
            if (!string.IsNullOrWhiteSpace(_profile.StoreId))
            {
                request.Headers.TryAddWithoutValidation("X-PcCafe-Store-Id", _profile.StoreId);
            }
            return client.Send(request);
                },
                TimeSpan.FromSeconds(2.5),
                retryWithLatestTokenOnUnauthorized: true,
                authenticationTokenOverride: ResolveStoreAuthenticationToken(localProfile));
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return response.Content.ReadFromJsonAsync<CommunityClientNewsFeedSnapshot>(SerializerOptions)
                .GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null body selects the GET path, and the empty staff value is never sent.
    /// </summary>
    public JsonObject LoadCounterMonitoringGames(LocalServerConnectionProfile profile)
        => SendCounterMonitoringGames(profile, null, "");

    /// <summary>
    /// A non-null request switches the call to a POST on the /requests sub-path, carrying the
    /// verified staff header.
    /// </summary>
    public JsonObject SubmitCounterMonitoringGames(LocalServerConnectionProfile profile, object request, string verifiedStaff)
        => SendCounterMonitoringGames(profile, request, verifiedStaff);

    private JsonObject SendCounterMonitoringGames(
        LocalServerConnectionProfile profile, object? body, string staff)
    {
        // Needs an enabled client with a bound store id. Otherwise it throws before any request is
        // made.
        if (!IsEnabled || string.IsNullOrWhiteSpace(_profile.StoreId))
            throw new InvalidOperationException("중앙서버 매장 연결을 확인해 주세요.");

        // For example, store id "A B" with a body gives
        // "api/stores/A%20B/counter-monitoring/games/requests", and without a body the path ends
        // at "/games".
        var path = $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/counter-monitoring/games"
            + (body == null ? "" : "/requests");
        using var response = Send(client =>
        {
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
            request.Headers.TryAddWithoutValidation("X-PcCafe-Store-Id", _profile.StoreId);
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: SerializerOptions);
                // The staff header is sent only with submissions, never with the GET.
                request.Headers.TryAddWithoutValidation("X-PcCafe-Counter-Staff", staff);
            }
            return client.Send(request);
        }, TimeSpan.FromSeconds(35), authenticationTokenOverride: ResolveStoreAuthenticationToken(profile));
        // Every non-success status becomes a CounterMonitoringException with the fixed code
        // "central-games-unavailable", keeping the original status code.
        if (!response.IsSuccessStatusCode)
            throw new CounterMonitoringException((int)response.StatusCode, "central-games-unavailable", "패치서버 연결과 중앙서버 버전을 확인해 주세요.");
        // A null JSON body becomes an empty object instead of an error.
        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
               ?? new JsonObject();
    }

    /// <summary>
    /// Passing no body makes the shared sender issue a GET.
    /// </summary>
    public CounterBatteryPreferences LoadCounterMonitoringBatteryPreferences(LocalServerConnectionProfile profile)
        => SendCounterMonitoringBatteryPreferences(profile);

    /// <summary>
    /// Posts an anonymous body with kind "settings". The server tells the two save types apart by
    /// this kind field.
    /// </summary>
    public CounterBatteryPreferences SaveCounterMonitoringBatteryLimits(LocalServerConnectionProfile profile, string actor, CounterBatteryLimits limits)
        => SendCounterMonitoringBatteryPreferences(profile, new { actor, kind = "settings", limits });

    /// <summary>
    /// Posts kind "service" with the service request and an optional percent, which is serialized
    /// as null when absent.
    /// </summary>
    public CounterBatteryPreferences SaveCounterMonitoringBatteryService(LocalServerConnectionProfile profile, string actor, CounterBatteryServiceRequest service, int? percent)
        => SendCounterMonitoringBatteryPreferences(profile, new { actor, kind = "service", service, percent });

    private CounterBatteryPreferences SendCounterMonitoringBatteryPreferences(
        LocalServerConnectionProfile profile, object? body = null)
    {
        // The token is resolved before the checks, so a missing store token fails fast with the
        // same connection message as a disabled client.
        var token = ResolveStoreAuthenticationToken(profile);
        if (!IsEnabled || _profile.StoreId.Length == 0 || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("중앙서버 매장 연결을 확인해 주세요.");

        var path = "api/stores/" + Uri.EscapeDataString(_profile.StoreId) + "/counter-monitoring/battery/preferences";
        // A null body sends a GET for the current preferences. Any body is posted as JSON to the
        // same path.
        using var response = Send(
            client => body is null
                ? client.GetAsync(path).GetAwaiter().GetResult()
                : client.PostAsJsonAsync(path, body, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(15), authenticationTokenOverride: token);
        // A 404 gets its own message asking for a central server update. Every other failure gets
        // a generic connection message.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.NotFound
                ? "배터리 관리 기록을 공유하려면 중앙서버를 최신 버전으로 업데이트해 주세요."
                : "중앙서버 배터리 관리 기록에 연결하지 못했습니다.");
        // A null response body is an error here, unlike the games call, which returns an empty
        // object.
        return response.Content.ReadFromJsonAsync<CounterBatteryPreferences>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("배터리 관리 기록 응답이 비어 있습니다.");
    }

    /// <summary>
    /// Guards reads and writes of _profile's store id, name, tokens and confirmed link, and
    /// serializes registration calls that depend on them.
    /// </summary>
    private readonly object _memberStoreRegistrationSync = new();
    /// <summary>
    /// DateTime.MinValue means no backoff: the matching InBackoff property stays false until a
    /// later time is stored.
    /// </summary>
    private DateTime _mobileOwnerPairingWaitEndpointRetryAfterUtc = DateTime.MinValue;
    private DateTime _bankTransferAlarmWaitEndpointRetryAfterUtc = DateTime.MinValue;

    /// <summary>
    /// Loads the persisted profile or creates one, and keeps both stores so later changes can be
    /// saved.
    /// </summary>
    public CentralServerClient(
        CentralServerConnectionProfileStore? profileStore = null,
        LocalServerConnectionProfileStore? localProfileStore = null)
    {
        _profileStore = profileStore ?? new CentralServerConnectionProfileStore();
        _localProfileStore = localProfileStore ?? new LocalServerConnectionProfileStore();
        _profile = _profileStore.LoadOrCreate();
    }

    /// <summary>
    /// Builds an in-memory, always-enabled profile with a single fixed endpoint and no profile
    /// store, so changes made through this client are never persisted. ConfirmedLinkStoreId is not
    /// carried over.
    /// </summary>
    public CentralServerClient(CentralServerConnectionProfile profile)
    {
        _profileStore = null;
        _localProfileStore = new LocalServerConnectionProfileStore();
        _profile = new CentralServerConnectionProfile
        {
            IsEnabled = true,
            StoreId = profile.StoreId,
            StoreName = profile.StoreName,
            ApiToken = profile.ApiToken,
            StoreApiToken = profile.StoreApiToken,
            Endpoints = ["https://central.example/"]
        };
    }

    /// <summary>
    /// Reads under the same lock the writers use, so a caller never sees a half-updated store id,
    /// name and token.
    /// </summary>
    public CentralServerConnectionProfile ConnectionProfile
    {
        get
        {
            lock (_memberStoreRegistrationSync)
            {
                return CloneProfile(_profile);
            }
        }
    }

    /// <summary>
    /// Binds this client to an approved store from a member login result. Blank ids or tokens and
    /// stores that are not allowed are rejected before anything changes.
    /// </summary>
    public void BindStoreConnection(CentralMemberStoreConnectionSnapshot store)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(store.StoreId);
        ArgumentException.ThrowIfNullOrWhiteSpace(store.ApiToken);
        if (!store.IsAllowed)
        {
            throw new InvalidOperationException("승인된 매장만 이 DB 서버에 연결할 수 있습니다.");
        }

        lock (_memberStoreRegistrationSync)
        {
            var updated = CloneProfile(_profile);
            updated.StoreId = store.StoreId.Trim();
            // A blank store name falls back to the store id.
            updated.StoreName = string.IsNullOrWhiteSpace(store.StoreName)
                ? updated.StoreId
                : store.StoreName.Trim();
            updated.StoreApiToken = store.ApiToken.Trim();
            // Save runs before the live profile changes. If Save throws, the in-memory binding
            // stays as it was.
            _profileStore?.Save(updated);
            _profile.StoreId = updated.StoreId;
            _profile.StoreName = updated.StoreName;
            _profile.StoreApiToken = updated.StoreApiToken;
        }
    }

    public bool MatchesBoundStoreApiToken(string? token)
    {
        lock (_memberStoreRegistrationSync)
        {
            // Uses a fixed-time comparison and reads the token under the lock, so a concurrent
            // bind cannot change it mid-compare.
            return SecurityTokenComparer.FixedTimeEquals(token, _profile.StoreApiToken);
        }
    }

    /// <summary>
    /// Returns null unless the client is enabled and both a normalized store id (at most 80
    /// characters) and a store token are available.
    /// </summary>
    public RemoteSupportConnection? GetRemoteSupportConnection(
        LocalServerConnectionProfile? localServerProfile = null)
    {
        lock (_memberStoreRegistrationSync)
        {
            var storeId = InputSecurity.NormalizeIdentifier(_profile.StoreId, 80);
            var storeApiToken = ResolveStoreAuthenticationToken(localServerProfile);
            return !IsEnabled || storeId.Length == 0 || string.IsNullOrWhiteSpace(storeApiToken)
                ? null
                : new RemoteSupportConnection(storeId, storeApiToken);
        }
    }

    /// <summary>
    /// Supplies the store app version snapshot sent with store registration.
    /// Failures are ignored and the snapshot is omitted.
    /// </summary>
    public Func<CentralStoreAppVersionReport> StoreAppVersionReportProvider { get; set; }

    /// <summary>
    /// Supplies the payment terminal block sent with store registration.
    /// </summary>
    public Func<CentralPaymentTerminalReport> StorePaymentTerminalReportProvider { get; set; }

    /// <summary>
    /// Enabled requires both the flag and at least one configured endpoint.
    /// </summary>
    public bool IsEnabled => _profile.IsEnabled && _profile.Endpoints.Count > 0;

    public bool IsMobileOwnerPairingWaitEndpointInBackoff =>
        DateTime.UtcNow < _mobileOwnerPairingWaitEndpointRetryAfterUtc;

    public bool IsBankTransferAlarmWaitEndpointInBackoff =>
        DateTime.UtcNow < _bankTransferAlarmWaitEndpointRetryAfterUtc;

    /// <summary>
    /// Health probe on api/health. Disabled, non-success and any exception all return false.
    /// </summary>
    public bool IsAvailable()
    {
        if (!IsEnabled)
        {
            return false;
        }

        try
        {
            using var response = Send(client => client.GetAsync("api/health").GetAwaiter().GetResult(), DefaultTimeout);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the registration lock so the profile fields read by the core method stay consistent
    /// for the whole call.
    /// </summary>
    public CentralStoreSnapshot RegisterStore(string counterServerEndpoint, LocalServerConnectionProfile localServerProfile = null)
    {
        lock (_memberStoreRegistrationSync)
        {
            return RegisterStoreCore(counterServerEndpoint, localServerProfile);
        }
    }

    /// <summary>
    /// Must run under _memberStoreRegistrationSync. Without a local profile it sends port 0, no
    /// advertised endpoints and empty thumbprint and public API key values.
    /// </summary>
    private CentralStoreSnapshot RegisterStoreCore(string counterServerEndpoint, LocalServerConnectionProfile localServerProfile)
    {
        var token = ResolveStoreAuthenticationToken(localServerProfile);
        var localPort = localServerProfile?.Port ?? 0;
        var advertisedEndpoints = localServerProfile == null
            ? null
            : StoreNetworkEndpoint.AdvertisedEndpoints(localServerProfile);
        // Report providers that throw are dropped to null, so registration still goes ahead
        // without those blocks.
        var request = new CentralStoreRegistrationRequest(
            _profile.StoreId,
            _profile.StoreName,
            StoreNetworkEndpoint.AdvertisedPrimary(localServerProfile, counterServerEndpoint),
            Environment.MachineName,
            token ?? string.Empty,
            localServerProfile?.CertificateThumbprint ?? string.Empty,
            localPort,
            advertisedEndpoints,
            localServerProfile?.PublicApiEnabled ?? false,
            localServerProfile?.PublicApiKey ?? string.Empty,
            TryBuildStoreAppVersionReport(),
            TryBuildStorePaymentTerminalReport());

        using var response = Send(client =>
        {
            // DefaultRequestHeaders.Add appends values, so the old store id header is removed
            // first to avoid sending two ids.
            client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
            client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", request.StoreId);
            return client.PostAsJsonAsync("api/stores/register", request, SerializerOptions).GetAwaiter().GetResult();
        }, StandardTimeout, authenticationTokenOverride: token);
        // Any non-success status throws, and a null body throws too, so callers always get a
        // snapshot or an exception.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralStoreSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("The central server did not return a store registration result.");
    }

    /// <summary>
    /// Registration runs inside the lock and its failures propagate to the caller. After that, any
    /// failure of the member-link lookup is returned inside the result instead of being thrown.
    /// </summary>
    public CentralStoreLinkCheckResult CheckStoreLink(
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile = null)
    {
        string storeId;
        CentralStoreSnapshot registration;
        string token;
        lock (_memberStoreRegistrationSync)
        {
            // The store id and token are captured under the lock, so the link request uses the
            // same identity the registration just used.
            registration = RegisterStoreCore(counterServerEndpoint, localServerProfile);
            storeId = _profile.StoreId;
            token = ResolveStoreAuthenticationToken(localServerProfile);
        }
        try
        {
            using var response = Send(client =>
            {
                client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
                client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", storeId);
                return client.GetAsync("api/stores/" + Uri.EscapeDataString(storeId) + "/member-link").GetAwaiter().GetResult();
            }, StandardTimeout, authenticationTokenOverride: token);
            // A 404 means no link exists. It is returned as a registration with a null link and no
            // error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new CentralStoreLinkCheckResult(registration, null, null);
            }
            response.EnsureSuccessStatusCode();
            return new CentralStoreLinkCheckResult(
                registration,
                response.Content.ReadFromJsonAsync<CentralStoreMemberLinkSnapshot>(SerializerOptions).GetAwaiter().GetResult(),
                null);
        }
        catch (Exception ex)
        {
            return new CentralStoreLinkCheckResult(registration, null, ex);
        }
    }

    /// <summary>
    /// Persists which store id has a confirmed member link. A link for a different store id, or one
    /// that would not change the stored value, is ignored.
    /// </summary>
    public void RememberMemberLink(CentralStoreMemberLinkSnapshot link)
    {
        ArgumentNullException.ThrowIfNull(link);
        lock (_memberStoreRegistrationSync)
        {
            // An unlinked result records an empty string. For example, if MemberLinked is false
            // and the stored value is already "", the method returns without saving.
            var confirmedStoreId = link.MemberLinked ? _profile.StoreId : string.Empty;
            if (!string.Equals(_profile.StoreId, link.StoreId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_profile.ConfirmedLinkStoreId, confirmedStoreId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var updated = CloneProfile(_profile);
            updated.ConfirmedLinkStoreId = confirmedStoreId;
            try
            {
                _profileStore?.Save(updated);
                _profile.ConfirmedLinkStoreId = confirmedStoreId;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Provider exceptions become null, so a failing provider never blocks registration.
    /// </summary>
    private CentralPaymentTerminalReport? TryBuildStorePaymentTerminalReport()
    {
        try
        {
            return StorePaymentTerminalReportProvider?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same rule as the payment terminal report: a throwing or missing provider yields null.
    /// </summary>
    private CentralStoreAppVersionReport? TryBuildStoreAppVersionReport()
    {
        try
        {
            return StoreAppVersionReportProvider?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Non-success throws. A null body becomes an empty list.
    /// </summary>
    public IReadOnlyList<CentralStoreSnapshot> LoadStores()
    {
        using var response = Send(client => client.GetAsync("api/stores").GetAwaiter().GetResult(), StandardTimeout);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<CentralStoreSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? [];
    }

    public CentralNoticeListResult LoadCentralNotices(int maxCount = 500)
    {
        // Keeps the request within 1 to 2000. For example, 0 becomes 1 and 5000 becomes 2000.
        int normalizedMaxCount = Math.Clamp(maxCount, 1, 2000);
        using var response = Send(
            client => client.GetAsync(
                $"api/notices?maxCount={normalizedMaxCount}").GetAwaiter().GetResult(),
            StandardTimeout,
            retryWithLatestTokenOnUnauthorized: false);
        response.EnsureSuccessStatusCode();
        // A null body becomes an empty list stamped with the current UTC time in round-trip ("O")
        // format.
        return response.Content.ReadFromJsonAsync<CentralNoticeListResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralNoticeListResult(
                Array.Empty<CentralNoticeSnapshot>(),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Blank or null ids return null without a request. A 404 also returns null, and other failures
    /// throw.
    /// </summary>
    public CentralNoticeViewResult RecordCentralNoticeView(string noticeId)
    {
        var normalizedNoticeId = (noticeId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedNoticeId))
        {
            return null;
        }
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/notices/"
                + Uri.EscapeDataString(normalizedNoticeId)
                + "/views",
                new CentralNoticeViewRequest(),
                SerializerOptions).GetAwaiter().GetResult(),
            DefaultTimeout,
            retryWithLatestTokenOnUnauthorized: false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CentralNoticeViewResult>(SerializerOptions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Public entry point without store overrides, so the client's default headers and token are
    /// used.
    /// </summary>
    public CentralMemberLoginResult LoginMember(string loginId, string password)
        => LoginMember(loginId, password, null, null);

    private CentralMemberLoginResult LoginMember(
        string loginId,
        string password,
        string storeIdOverride,
        string storeTokenOverride)
    {
        var request = new CentralMemberLoginRequest(loginId ?? string.Empty, password ?? string.Empty);
        using var response = Send(client =>
        {
            // The store id header is replaced only when an override is given, so registration can
            // log in as the store id it just registered.
            if (!string.IsNullOrWhiteSpace(storeIdOverride))
            {
                client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
                client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", storeIdOverride);
            }

            return client.PostAsJsonAsync("api/member/login", request, SerializerOptions).GetAwaiter().GetResult();
        }, StandardTimeout, retryWithLatestTokenOnUnauthorized: false, storeTokenOverride);

        // Non-success throws with the server's response text folded into the message by
        // CreateServerErrorMessage.
        if (!response.IsSuccessStatusCode)
        {
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage("Central member login failed.", text));
        }

        // A null body becomes an unsuccessful result with no tokens and no stores, rather than an
        // exception.
        return response.Content.ReadFromJsonAsync<CentralMemberLoginResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new CentralMemberLoginResult(
                   false,
                   "The central server did not return a login result.",
                   string.Empty,
                   string.Empty,
                   string.Empty,
                   Array.Empty<CentralMemberStoreConnectionSnapshot>());
    }

    public CentralMemberStoreRegistrationResult RegisterCurrentStoreToMember(
        string loginId,
        string password,
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile)
    {
        // A local API token is required because the fallback store id below is derived from it.
        ArgumentNullException.ThrowIfNull(localServerProfile);
        ArgumentException.ThrowIfNullOrWhiteSpace(localServerProfile.ApiToken);

        lock (_memberStoreRegistrationSync)
        {
            return RegisterCurrentStoreToMemberCore(loginId, password, counterServerEndpoint, localServerProfile);
        }
    }

    private CentralMemberStoreRegistrationResult RegisterCurrentStoreToMemberCore(
        string loginId,
        string password,
        string counterServerEndpoint,
        LocalServerConnectionProfile localServerProfile)
    {
        var storeAuthenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var request = new CentralMemberStoreRegistrationRequest(
            loginId ?? string.Empty,
            password ?? string.Empty,
            _profile.StoreId,
            _profile.StoreName,
            StoreNetworkEndpoint.AdvertisedPrimary(localServerProfile, counterServerEndpoint),
            Environment.MachineName,
            storeAuthenticationToken,
            localServerProfile.CertificateThumbprint,
            localServerProfile.Port,
            StoreNetworkEndpoint.AdvertisedEndpoints(localServerProfile));

        (HttpStatusCode statusCode, CentralMemberStoreRegistrationResult result) =
            SendMemberStoreRegistration(request);

        // Migration to a new store id happens at most once. It needs a 401 carrying exactly the
        // known rejection message, no bound store token, and a store id that is still the legacy
        // machine-based identity.
        if (statusCode == HttpStatusCode.Unauthorized
            && !result.Success
            // Only the known central rejection is eligible for token-based
            // migration. Every other failure remains terminal so a network,
            // proxy, or future central authentication problem never rotates a
            // verified store identity by accident.
            && string.Equals(
                result.Message,
                "매장 인증 정보가 일치하지 않습니다. 매장 서버의 연결 설정을 확인해 주세요.",
                StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(_profile.StoreApiToken)
            // This field is the legacy one-database-per-computer identifier.
            // Never rewrite an already-issued database/token identity.
            && CentralStoreIdentity.IsLegacyMachineIdentity(
                request.StoreId, Environment.MachineName))
        {
            // Retries once under a store id derived from the local ApiToken. The second result
            // replaces the first, whatever its outcome.
            request = request with
            {
                StoreId = CentralStoreIdentity.ForConflictingInstallation(
                    localServerProfile.ApiToken)
            };
            (statusCode, result) = SendMemberStoreRegistration(request);
        }

        // Both a 2xx status and Success are required. The server's message is preferred, and the
        // HTTP status is used when the message is blank.
        if (statusCode is < (HttpStatusCode)200 or >= (HttpStatusCode)300 || !result.Success)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Message)
                    ? $"중앙서버 매장 등록에 실패했습니다. HTTP {(int)statusCode}."
                    : result.Message);
        }

        // The returned store must match the id and token that were sent, or the registration is
        // not trusted.
        if (!IsCurrentStoreConnection(result.Store, request.StoreId, storeAuthenticationToken))
        {
            throw new InvalidOperationException(
                "중앙서버 응답에 이 DB서버의 매장 연결 정보가 없습니다. 매장 등록을 다시 시도해 주세요.");
        }

        // Logs in again as the registered store to confirm the account's store list really
        // contains it before anything is saved.
        var login = LoginMember(
            request.LoginId,
            request.Password,
            request.StoreId,
            request.ApiToken);
        var committedStore = login.Success
            ? login.Stores?.FirstOrDefault(store => IsCurrentStoreConnection(
                store,
                request.StoreId,
                storeAuthenticationToken))
            : null;
        // A failed login and a list without a matching store are handled the same way: nothing is
        // saved and an error is thrown.
        if (committedStore == null)
        {
            throw new InvalidOperationException(
                "중앙서버 계정의 매장 목록에서 이 DB서버를 확인하지 못했습니다. 매장 등록을 다시 시도해 주세요.");
        }
        // Only the store id and name are taken from the confirmed store. The profile is saved
        // first, then the live copy is updated.
        var updatedProfile = CloneProfile(_profile);
        updatedProfile.StoreId = committedStore.StoreId;
        updatedProfile.StoreName = committedStore.StoreName;
        _profileStore?.Save(updatedProfile);
        _profile.StoreId = updatedProfile.StoreId;
        _profile.StoreName = updatedProfile.StoreName;

        // Success is reported either way. The message and the flag tell whether the store can be
        // used now or is waiting for admin approval.
        return new CentralMemberStoreRegistrationResult(
            true,
            committedStore.IsAllowed
                ? $"중앙서버 계정의 매장 목록에 '{committedStore.StoreName}' 등록을 확인했습니다. 바로 사용할 수 있습니다."
                : $"중앙서버 계정의 매장 목록에 '{committedStore.StoreName}' 등록을 확인했습니다. 관리자 허용을 기다려 주세요.",
            committedStore.IsAllowed,
            committedStore);
    }

    /// <summary>
    /// Never returns a null result. The status code is returned separately so the caller can tell
    /// the migratable 401 apart from other failures.
    /// </summary>
    private (HttpStatusCode StatusCode, CentralMemberStoreRegistrationResult Result)
        SendMemberStoreRegistration(CentralMemberStoreRegistrationRequest request)
    {
        using var response = Send(client =>
        {
            client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
            client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", request.StoreId);
            return client.PostAsJsonAsync(
                "api/member/stores/register",
                request,
                SerializerOptions).GetAwaiter().GetResult();
        }, StandardTimeout, retryWithLatestTokenOnUnauthorized: false, authenticationTokenOverride: request.ApiToken);

        // The body is read as text first so it can still appear in the error message when it is
        // not valid JSON.
        var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        CentralMemberStoreRegistrationResult result = null;
        try
        {
            result = JsonSerializer.Deserialize<CentralMemberStoreRegistrationResult>(
                responseText, SerializerOptions);
        }
        catch (JsonException)
        {
            // Preserve the body through the client-error path below.
        }
        // A failure with no message is treated as unparsed, so the fallback below shows the HTTP
        // status and the raw body instead.
        if (result is { Success: false } && string.IsNullOrWhiteSpace(result.Message))
        {
            result = null;
        }
        return (response.StatusCode, result ?? new CentralMemberStoreRegistrationResult(
            false,
            CreateServerErrorMessage(
                $"중앙서버 매장 등록에 실패했습니다. HTTP {(int)response.StatusCode}.",
                responseText),
            false,
            null));
    }

}
