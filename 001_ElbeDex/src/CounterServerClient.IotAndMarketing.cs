/*
 * Wraps the DB server's HTTP API for IoT automation sequences, IoT control settings, marketing
 * events and privacy consents, SmartThings devices, IoT history and IoT core health as blocking
 * calls. Each method builds a relative path, hands a request lambda to Send (sometimes with a
 * timeout), waits on it with GetAwaiter().GetResult(), checks the status and deserializes the body
 * with SerializerOptions. When the body deserializes to null, most methods return a default
 * snapshot instead, and many pass the result through a Normalize helper. The way failures are
 * reported differs by endpoint: EnsureSuccessStatusCode, dedicated IoT exceptions,
 * EnsureIotResponseSuccess, or exceptions whose message comes from CreateServerErrorMessage and
 * the response body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public IotAutomationSequenceListResponse LoadIotAutomationSequences()
    {
        using var response = Send(client => client.GetAsync("api/iot/automation/sequences").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // A null result means the server sent the JSON literal null. The fallback then pairs
        // NormalizeSettings(null) with an empty status snapshot, so callers always get a usable
        // object.
        return response.Content.ReadFromJsonAsync<IotAutomationSequenceListResponse>(SerializerOptions).GetAwaiter().GetResult()
            ?? new IotAutomationSequenceListResponse(
                IotAutomationDefaults.NormalizeSettings(null),
                new IotAutomationStatusSnapshot([], [], string.Empty));
    }

    /// <summary>
    /// expectedRevision goes into the query string for optimistic concurrency. A stale revision
    /// comes back as 409 and becomes IotAutomationSaveConflictException below.
    /// </summary>
    public IotAutomationSequenceListResponse SaveIotAutomationSequences(
        IotAutomationSettingsSnapshot settings,
        int expectedRevision,
        bool requireConditionSupport = false)
    {
        // The v2 path is used only when condition support is required. For example,
        // expectedRevision 7 gives "api/iot/automation/sequences/v2?expectedRevision=7", and
        // without the flag the same value gives the path without "/v2".
        var path = requireConditionSupport
            ? $"api/iot/automation/sequences/v2?expectedRevision={expectedRevision}"
            : $"api/iot/automation/sequences?expectedRevision={expectedRevision}";
        using var response = Send(
            client => client.PutAsJsonAsync(path, settings, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(15));
        // A 404 counts as "server too old" only on the v2 path. This check must come before
        // EnsureSuccessStatusCode, or the caller would see a generic HttpRequestException instead
        // of IotAutomationServerTooOldException.
        if (requireConditionSupport && response.StatusCode is HttpStatusCode.NotFound)
        {
            throw new IotAutomationServerTooOldException(
                "이 DB 서버는 조건 트리거의 새 형식(복수 조건·외부 기온)을 지원하지 않아 저장하지 않았습니다. DB 서버를 업데이트한 뒤 다시 저장해 주세요.");
        }

        // For a 409 the server's "error" text is preferred over the built-in message. The boolean
        // argument is false only when the "code" is "sequence-running" (case-insensitive). It is
        // true for any other code, including a missing or unparseable one.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var (message, errorCode) = ReadApiErrorMessageAndCode(response);
            throw new IotAutomationSaveConflictException(
                message ?? "다른 카운터에서 자동화 설정을 먼저 저장했습니다. 새로고침 후 다시 시도해 주세요.",
                !string.Equals(errorCode, "sequence-running", StringComparison.OrdinalIgnoreCase));
        }

        // Any status other than 404-on-v2 and 409 that is not a success is thrown here as
        // HttpRequestException.
        response.EnsureSuccessStatusCode();
        // Unlike the load fallback, this one normalizes the settings the caller just sent, so the
        // returned object reflects the attempted save.
        return response.Content.ReadFromJsonAsync<IotAutomationSequenceListResponse>(SerializerOptions).GetAwaiter().GetResult()
            ?? new IotAutomationSequenceListResponse(
                IotAutomationDefaults.NormalizeSettings(settings),
                new IotAutomationStatusSnapshot([], [], string.Empty));
    }

    public IotAutomationRunActionResponse RunIotAutomationSequence(string sequenceId)
    {
        return PostIotAutomationRunAction(sequenceId, "run");
    }

    public IotAutomationRunActionResponse StopIotAutomationSequence(string sequenceId)
    {
        return PostIotAutomationRunAction(sequenceId, "stop");
    }

    /// <summary>
    /// Shared by run and stop. Only the action segment differs, and the verb is inserted into the
    /// path unescaped.
    /// </summary>
    private IotAutomationRunActionResponse PostIotAutomationRunAction(string sequenceId, string action)
    {
        // A null sequenceId becomes an empty path segment, and the id is escaped, so "a b" is sent
        // as "a%20b". The POST has no body and gets a 20-second timeout.
        using var response = Send(
            client => client.PostAsync(
                $"api/iot/automation/sequences/{Uri.EscapeDataString(sequenceId ?? string.Empty)}/{action}",
                content: null).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(20));
        // A 409 is not thrown. Its body is deserialized like a success, so a refused run or stop
        // reaches the caller as a response object.
        if (response.StatusCode != HttpStatusCode.Conflict)
        {
            response.EnsureSuccessStatusCode();
        }

        // The fallback reports failure (false), echoes the id, sets state "idle", and carries a
        // message that the response could not be parsed.
        return response.Content.ReadFromJsonAsync<IotAutomationRunActionResponse>(SerializerOptions).GetAwaiter().GetResult()
            ?? new IotAutomationRunActionResponse(false, sequenceId ?? string.Empty, string.Empty, "idle", "응답을 해석하지 못했습니다.", null);
    }
    public IotAutomationStatusSnapshot LoadIotAutomationStatus()
    {
        using var response = Send(client => client.GetAsync("api/iot/automation/status").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotAutomationStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new IotAutomationStatusSnapshot([], [], string.Empty);
    }

    /// <summary>
    /// Extracts the optional "error" and "code" strings from an error body. Any exception is
    /// swallowed and yields (null, null): a non-JSON body, a root that is not an object, or a
    /// property that is not a string or null. Callers then fall back to their own text.
    /// </summary>
    private static (string? Message, string? Code) ReadApiErrorMessageAndCode(HttpResponseMessage response)
    {
        try
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(body);
            string? message = document.RootElement.TryGetProperty("error", out var errorElement)
                ? errorElement.GetString()
                : null;
            string? errorCode = document.RootElement.TryGetProperty("code", out var codeElement)
                ? codeElement.GetString()
                : null;
            return (message, errorCode);
        }
        catch
        {
            return (null, null);
        }
    }

    public IotControlSettingsSnapshot LoadIotControlSettings()
    {
        using var response = Send(client => client.GetAsync("api/iot/control/settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotControlSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? IotControlDefaults.CreateDefaultSettings();
    }

    /// <summary>
    /// Both the server result and the default settings go through Normalize, so callers never
    /// receive an unnormalized snapshot.
    /// </summary>
    public MarketingSettingsSnapshot LoadMarketingSettings()
    {
        using var response = Send(client => client.GetAsync("api/marketing-settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var settings = response.Content.ReadFromJsonAsync<MarketingSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                       ?? MarketingSettingsDefaults.CreateDefaultSettings();
        return MarketingSettingsDefaults.Normalize(settings);
    }

    /// <summary>
    /// A null body becomes an empty history before NormalizePayoutHistory runs.
    /// </summary>
    public MarketingRewardPayoutHistorySnapshot LoadMarketingRewardPayoutHistory()
    {
        using var response = Send(client => client.GetAsync("api/marketing/reward-payouts").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var history = response.Content.ReadFromJsonAsync<MarketingRewardPayoutHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult()
                      ?? new MarketingRewardPayoutHistorySnapshot([]);
        return MarketingSettingsDefaults.NormalizePayoutHistory(history);
    }

    /// <summary>
    /// Same pattern as the payout history: the empty-list fallback is normalized too.
    /// </summary>
    public MarketingPrivacyConsentHistorySnapshot LoadMarketingPrivacyConsentHistory()
    {
        using var response = Send(client => client.GetAsync("api/marketing/privacy-consents").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var history = response.Content.ReadFromJsonAsync<MarketingPrivacyConsentHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult()
                      ?? new MarketingPrivacyConsentHistorySnapshot([]);
        return MarketingSettingsDefaults.NormalizePrivacyConsentHistory(history);
    }

    public ClientMarketingEventTabsSnapshot LoadClientMarketingEventTabs(
        string memberId,
        string memberName = "",
        string pcNumber = "",
        bool forceRefresh = false)
    {
        // Each parameter is added only when it is not blank, and it is trimmed and URL-escaped.
        // For example, memberId " m1 " and pcNumber "12" give "?memberId=m1&pcNumber=12". With no
        // parameters, no "?" is appended.
        var queryParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(memberId))
            queryParts.Add("memberId=" + Uri.EscapeDataString(memberId.Trim()));
        if (!string.IsNullOrWhiteSpace(memberName))
            queryParts.Add("memberName=" + Uri.EscapeDataString(memberName.Trim()));
        if (!string.IsNullOrWhiteSpace(pcNumber))
            queryParts.Add("pcNumber=" + Uri.EscapeDataString(pcNumber.Trim()));
        if (forceRefresh)
            queryParts.Add("forceRefresh=true");
        var query = queryParts.Count == 0 ? string.Empty : "?" + string.Join("&", queryParts);

        using var response = Send(
            client => client.GetAsync("api/marketing/member-progress" + query).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));

        // The body is read before throwing so CreateServerErrorMessage can include server detail.
        // The status code is carried on the HttpRequestException for callers that inspect it.
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new HttpRequestException(
                CreateServerErrorMessage($"이벤트 진행도 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", body),
                null,
                response.StatusCode);
        }

        // The fallback leaves the community feed enabled and every collection empty.
        var tabs = response.Content.ReadFromJsonAsync<ClientMarketingEventTabsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                   ?? new ClientMarketingEventTabsSnapshot(
                       [],
                       new MarketingRewardPayoutHistorySnapshot([]),
                       [],
                       string.Empty,
                       string.Empty,
                       null,
                       null,
                       null,
                       CommunityFeedEnabled: true);
        // This patch is applied to real responses as well, because a server body can omit Tabs or
        // ProductCoupons and leave them null after deserialization.
        return tabs with
        {
            Tabs = tabs.Tabs ?? [],
            RewardPayoutHistory = MarketingSettingsDefaults.NormalizePayoutHistory(tabs.RewardPayoutHistory),
            ProductCoupons = tabs.ProductCoupons ?? [],
        };
    }

    /// <summary>
    /// Failures are raised as InvalidOperationException with no status code attached, unlike the
    /// member-progress lookup above.
    /// </summary>
    public MarketingRewardPayoutResult SubmitMarketingRewardPayout(MarketingRewardPayoutRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync(
            "api/marketing/reward-payouts",
            request,
            SerializerOptions).GetAwaiter().GetResult());

        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage($"이벤트 보상 지급 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        // A null body is reported as an unsuccessful payout rather than thrown.
        return response.Content.ReadFromJsonAsync<MarketingRewardPayoutResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new MarketingRewardPayoutResult(false, "이벤트 보상 지급 결과를 서버에서 받지 못했습니다.");
    }

    public MarketingPrivacyConsentRecordSnapshot SubmitMarketingPrivacyConsent(MarketingPrivacyConsentSubmitRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync(
            "api/marketing/privacy-consents",
            request,
            SerializerOptions).GetAwaiter().GetResult());

        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage($"개인정보수집동의 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        // Without a server record, a "granted" record is rebuilt from the request. It gets an
        // empty id, a content hash from title and content, and the current UTC time in round-trip
        // "O" format. It is normalized like a real record.
        var record = response.Content.ReadFromJsonAsync<MarketingPrivacyConsentRecordSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                     ?? new MarketingPrivacyConsentRecordSnapshot(
                         string.Empty,
                         request.MemberId,
                         request.MemberName,
                         request.PcNumber,
                         request.ConsentTitle,
                         MarketingSettingsDefaults.CreateMarketingPrivacyConsentContentHash(request.ConsentTitle, request.ConsentContent),
                         DateTime.UtcNow.ToString("O"),
                         string.Empty,
                         "granted");
        return MarketingSettingsDefaults.NormalizePrivacyConsentRecord(record);
    }

    /// <summary>
    /// Mirrors the consent submission, posting to the revoke endpoint with the same failure
    /// handling.
    /// </summary>
    public MarketingPrivacyConsentRecordSnapshot RevokeMarketingPrivacyConsent(MarketingPrivacyConsentRevokeRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync(
            "api/marketing/privacy-consents/revoke",
            request,
            SerializerOptions).GetAwaiter().GetResult());

        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage($"개인정보수집동의 해제 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        // The revoke fallback only knows the member id from the request. Name and PC number are
        // left empty, and both timestamps come from separate UtcNow reads.
        var record = response.Content.ReadFromJsonAsync<MarketingPrivacyConsentRecordSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                     ?? new MarketingPrivacyConsentRecordSnapshot(
                         string.Empty,
                         request.MemberId,
                         string.Empty,
                         string.Empty,
                         "개인정보수집동의",
                         string.Empty,
                         DateTime.UtcNow.ToString("O"),
                         DateTime.UtcNow.ToString("O"),
                         "revoked");
        return MarketingSettingsDefaults.NormalizePrivacyConsentRecord(record);
    }

    public SmartThingsOAuthStatusSnapshot LoadSmartThingsOAuthStatus()
    {
        using var response = Send(client => client.GetAsync("api/iot/smartthings/oauth/status").GetAwaiter().GetResult());
        // Success is checked through EnsureIotResponseSuccess with a user-facing message, not
        // EnsureSuccessStatusCode.
        EnsureIotResponseSuccess(response, "SmartThings 계정 연동 상태를 확인하지 못했습니다.");
        // The fallback status has both flags false and all text fields empty.
        return response.Content.ReadFromJsonAsync<SmartThingsOAuthStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new SmartThingsOAuthStatusSnapshot(false, false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    public IReadOnlyList<SmartThingsLocationSnapshot> LoadSmartThingsLocations()
    {
        // The location list gets a 20-second timeout, and a null body becomes an empty list.
        using var response = Send(
            client => client.GetAsync("api/iot/smartthings/locations").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(20));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SmartThingsLocationSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? [];
    }

    public IReadOnlyList<SmartThingsDeviceSnapshot> LoadSmartThingsDevices(string locationId)
    {
        // A null locationId is sent as an empty query value rather than omitting the parameter.
        var encodedLocationId = Uri.EscapeDataString(locationId ?? string.Empty);
        using var response = Send(
            client => client.GetAsync($"api/iot/smartthings/devices?locationId={encodedLocationId}").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(30));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SmartThingsDeviceSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
               ?? [];
    }

    public SmartThingsDeviceCommandResult ExecuteSmartThingsDeviceCommand(SmartThingsDeviceCommandRequest request)
    {
        // The device id goes into the path, escaped, while the full request, including that id, is
        // also sent as the JSON body.
        var deviceId = request.DeviceId ?? string.Empty;
        var encodedDeviceId = Uri.EscapeDataString(deviceId);
        using var response = Send(
            client => client.PostAsJsonAsync($"api/iot/smartthings/devices/{encodedDeviceId}/commands", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(20));
        response.EnsureSuccessStatusCode();
        // A null body yields a failed result that echoes the device id.
        return response.Content.ReadFromJsonAsync<SmartThingsDeviceCommandResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new SmartThingsDeviceCommandResult(false, deviceId, "SmartThings command result was empty.");
    }

    public SmartThingsDeviceStatusSnapshot LoadSmartThingsDeviceStatus(string deviceId)
    {
        deviceId ??= string.Empty;
        var encodedDeviceId = Uri.EscapeDataString(deviceId);
        // This is the only call here that passes allowAlternateEndpoints: false, and it uses the
        // shared SmartThingsDeviceStatusTimeout instead of a literal.
        using var response = Send(
            client => client.GetAsync($"api/iot/smartthings/devices/{encodedDeviceId}/status").GetAwaiter().GetResult(),
            SmartThingsDeviceStatusTimeout,
            allowAlternateEndpoints: false);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SmartThingsDeviceStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new SmartThingsDeviceStatusSnapshot(deviceId, []);
    }

    public SmartThingsDeviceDescriptionSnapshot LoadSmartThingsDeviceDescription(string deviceId)
    {
        deviceId ??= string.Empty;
        var encodedDeviceId = Uri.EscapeDataString(deviceId);
        using var response = Send(
            client => client.GetAsync($"api/iot/smartthings/devices/{encodedDeviceId}/description").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(20));
        // A 404 means the description is unavailable and returns an empty snapshot. It must be
        // checked before EnsureSuccessStatusCode, which would otherwise throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new SmartThingsDeviceDescriptionSnapshot(deviceId, []);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SmartThingsDeviceDescriptionSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new SmartThingsDeviceDescriptionSnapshot(deviceId, []);
    }

    public IotPowerHistoryResponse LoadIotPowerHistory(string deviceId, int rangeHours)
    {
        deviceId ??= string.Empty;
        var encodedDeviceId = Uri.EscapeDataString(deviceId);
        // rangeHours is passed through unvalidated. The fallback echoes it with zero totals and an
        // empty sample list.
        using var response = Send(
            client => client.GetAsync($"api/iot/history/power/{encodedDeviceId}?rangeHours={rangeHours}").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(20));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotPowerHistoryResponse>(SerializerOptions).GetAwaiter().GetResult()
               ?? new IotPowerHistoryResponse(deviceId, string.Empty, rangeHours, 0, 0, 0, 0, false, []);
    }

    public IotDoorOpenEventListResponse LoadIotDoorOpenEvents(string? deviceId = null, int limit = 200)
    {
        // limit is always sent. deviceId is appended only when not blank and is escaped but not
        // trimmed, so deviceId "d1" gives "...?limit=200&deviceId=d1".
        var query = $"api/iot/history/door-events?limit={limit}";
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            query += "&deviceId=" + Uri.EscapeDataString(deviceId);
        }

        using var response = Send(client => client.GetAsync(query).GetAwaiter().GetResult(), TimeSpan.FromSeconds(20));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotDoorOpenEventListResponse>(SerializerOptions).GetAwaiter().GetResult()
               ?? new IotDoorOpenEventListResponse([]);
    }

    public IotServerCoreHealthSnapshot LoadIotServerCoreStatus()
    {
        // The core status check gets a 10-second timeout, and success is checked through
        // EnsureIotResponseSuccess.
        using var response = Send(
            client => client.GetAsync("api/iot/core/status").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));
        EnsureIotResponseSuccess(response, "IoT Server Core 상태를 확인하지 못했습니다.");
        // Unlike every other method here, a null body throws instead of returning a default, so
        // callers never see a fabricated health snapshot.
        return response.Content.ReadFromJsonAsync<IotServerCoreHealthSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("DB 서버가 IoT Server Core 상태를 반환하지 않았습니다.");
    }

}
