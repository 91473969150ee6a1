/*
 * Wraps a shared counter data server's HTTP API in blocking calls for members, guest numbers,
 * coupons, rate plans, staff and sales settings. Each method passes a request lambda to the shared
 * Send helper, always with allowAlternateEndpoints, sometimes with a per-call timeout, and waits
 * on the result synchronously. Status codes are then turned into results in one of three ways:
 * EnsureSuccessStatusCode throws HttpRequestException; InvalidOperationException carries the
 * server's text through CreateServerErrorMessage; or Try/Supports/Load methods return false, null
 * or defaults for endpoints the server lacks. Time-coupon writes call InvalidateTimeCouponCache
 * only after the server accepts them.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>카운터 공유 데이터 서버의 데이터를 읽고 저장하는 클라이언트입니다.</summary>
public sealed partial class CounterServerClient
{
    public bool? TeamRoomAutoCallSupported { get; private set; }

    /// <summary>
    /// Null arguments are sent as empty strings, and the password is empty by default. A
    /// non-success status throws HttpRequestException, and a body that deserializes to null throws
    /// InvalidOperationException, so a returned profile is never null.
    /// </summary>
    public MemberProfileSnapshot UpdateMemberVehicleNumber(
        string memberId,
        string vehicleNumber,
        string password = "")
    {
        // The id is escaped because it becomes a path segment: an id such as "a/b" is sent as
        // "a%2Fb" and stays one segment instead of adding a route level.
        var encodedMemberId = Uri.EscapeDataString(memberId ?? string.Empty);
        var request = new MemberVehicleRegistrationRequest(
            memberId ?? string.Empty,
            vehicleNumber ?? string.Empty,
            password ?? string.Empty);
        using var response = Send(
            client => client.PutAsJsonAsync(
                $"api/members/{encodedMemberId}/vehicle-number",
                request,
                SerializerOptions).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("회원 차량번호 저장 결과를 서버에서 받지 못했습니다.");
    }

    /// <summary>
    /// Unlike the plain Save methods, a failure here reads the response body and puts it in the
    /// exception message, so the server's reason for rejecting the mileage change reaches the
    /// caller.
    /// </summary>
    public MemberMileageTransactionResult SubmitMemberMileageTransaction(
        MemberMileageTransactionRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/members/mileage-transactions",
                request,
                SerializerOptions).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            // The body must be read before throwing because the response is disposed when the
            // using scope ends.
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage(
                    $"회원 마일리지 처리 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    responseText));
        }

        return response.Content
            .ReadFromJsonAsync<MemberMileageTransactionResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("회원 마일리지 처리 결과를 서버에서 받지 못했습니다.");
    }

    /// <summary>
    /// Capability probe against the health endpoint with a short 6 second timeout. The result is
    /// true only when the root is an object whose normalizedCategoryMenuKeys is the JSON literal
    /// true; a string "true" or the number 1 gives false.
    /// </summary>
    public bool SupportsNormalizedCategoryMenuKeys()
    {
        try
        {
            using var response = Send(
                client => client.GetAsync("api/health").GetAwaiter().GetResult(),
                requestTimeout: TimeSpan.FromSeconds(6),
                allowAlternateEndpoints: true);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            using var document = JsonDocument.Parse(
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // Checking for an object root first keeps TryGetProperty from throwing on an array or
            // scalar root.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(
                    "normalizedCategoryMenuKeys",
                    out var capability)
                && capability.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same probe pattern as the health check, but it uses Send's default timeout and has no
    /// root-kind check: a non-object root makes TryGetProperty throw, which the catch turns into
    /// false.
    /// </summary>
    public bool SupportsProductMileagePayment()
    {
        try
        {
            using var response = Send(
                client => client.GetAsync("api/product-mileage/capabilities")
                    .GetAwaiter()
                    .GetResult(),
                allowAlternateEndpoints: true);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            using var document = JsonDocument.Parse(
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return document.RootElement.TryGetProperty("productOrderPayment", out var enabled)
                && enabled.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A 404 is mapped to NotSupportedException so callers can tell a server without this API from
    /// a real failure, which becomes InvalidOperationException with the server's text.
    /// </summary>
    public GuestNumberIssueResponse IssueGuestNumber()
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/guest-numbers/issue",
                new GuestNumberIssueRequest(),
                SerializerOptions).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new NotSupportedException("이 서버는 비회원 번호 발급 API를 제공하지 않습니다.");
        }
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage(
                    $"비회원 번호 발급이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    responseText));
        }

        var result = response.Content
            .ReadFromJsonAsync<GuestNumberIssueResponse>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        // The number is trimmed before it is checked, so " 0123 " is returned as "0123", while a
        // missing, empty or whitespace-only number throws. The null-forgiving result! holds
        // because a non-blank number implies result was not null.
        var guestNumber = (result?.GuestNumber ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(guestNumber)
            ? result! with { GuestNumber = guestNumber }
            : throw new InvalidOperationException("비회원 번호를 서버에서 받지 못했습니다.");
    }

    /// <summary>
    /// Release is a silent no-op when either value is blank, so callers can pass whatever they hold
    /// without checking first; both values are trimmed before sending.
    /// </summary>
    public void ReleaseGuestNumber(string guestNumber, string claimId)
    {
        if (string.IsNullOrWhiteSpace(guestNumber) || string.IsNullOrWhiteSpace(claimId))
        {
            return;
        }

        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/guest-numbers/release",
                new GuestNumberReleaseRequest(guestNumber.Trim(), claimId.Trim()),
                SerializerOptions).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage(
                    $"비회원 번호 반납이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    responseText));
        }
    }

    /// <summary>
    /// The whole list replaces the server's rate plans. Rejections throw InvalidOperationException
    /// with the server's message rather than HttpRequestException.
    /// </summary>
    public void SaveRatePlans(IEnumerable<RatePlanSnapshot> ratePlans)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/rate-plans",
            ratePlans.ToList(),
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        throw new InvalidOperationException(
            CreateServerErrorMessage(
                $"요금제 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                responseText));
    }

    public void SaveTimeCoupons(IEnumerable<TimeCouponSnapshot> timeCoupons)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/time-coupons",
            timeCoupons.ToList(),
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        // If the status check throws, the cache invalidation below is skipped, so the cache is
        // only reset once the server has stored the coupons.
        response.EnsureSuccessStatusCode();
        InvalidateTimeCouponCache();
    }

    public TimeCouponSnapshot SubmitTimeCoupon(TimeCouponSnapshot timeCoupon)
    {
        using var response = Send(client => client.PostAsJsonAsync(
            "api/time-coupons",
            timeCoupon,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // When the body deserializes to null, the input coupon is returned instead, so the caller
        // always gets a coupon back.
        var submitted = response.Content.ReadFromJsonAsync<TimeCouponSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        InvalidateTimeCouponCache();
        return submitted ?? timeCoupon;
    }

    public GuestPassInheritanceResult InheritGuestPass(GuestPassInheritanceRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync(
            "api/guest-pass-inheritance",
            request,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage(
                    $"비회원 이용권 승계가 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    responseText));
        }

        var result = response.Content.ReadFromJsonAsync<GuestPassInheritanceResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        // The cache is invalidated only after both a success status and a non-null result; a
        // missing result throws first and leaves the cache as it was.
        if (result == null)
        {
            throw new InvalidOperationException("비회원 이용권 승계 결과를 서버에서 받지 못했습니다.");
        }

        InvalidateTimeCouponCache();
        return result;
    }

    public void SaveTimeBillingPolicy(TimeBillingPolicySnapshot policy)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/time-billing-policy",
            policy,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    public void SaveClientOperationSettings(ClientOperationSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/client-operation-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    public void SaveCounterAnnouncementSettings(CounterAnnouncementSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/counter-announcement-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// 404 and 405 both mean the server has no such endpoint, and null is returned for that case
    /// alone. Other errors throw. A null body falls back to the locally normalized input instead of
    /// the raw one.
    /// </summary>
    public SeatAnnouncementSettingsSnapshot? TrySaveSeatAnnouncementSettings(
        SeatAnnouncementSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/seat-announcement-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatAnnouncementSettingsSnapshot>(
                SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? SeatAnnouncementScripts.Normalize(settings);
    }

    public void SaveCompanyInfoSettings(CompanyInfoSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/company-info-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    public void SavePaidGameSettings(PaidGameSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/paid-game-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>총괄 자동 추천 설정만 보강 저장하고 구형 서버에서는 안전하게 false를 돌려준다.</summary>
    public bool TrySavePaidGameAutoRecommendationSettings(
        PaidGameAutoRecommendationSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/paid-game-settings/auto-recommendation",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        // Older servers answer with 404 or 405, which is reported as false without throwing; every
        // other non-success status still throws.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    public void SaveSeatChargeSettings(SeatChargeSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/seat-charge-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A server without this endpoint (404) yields freshly created defaults. Otherwise the
    /// deserialized value, possibly null, is passed through Normalize before it is returned.
    /// </summary>
    public RemoteControlVncSettingsSnapshot LoadRemoteControlVncSettings()
    {
        using var response = Send(
            client => client.GetAsync("api/remote-control-vnc-settings")
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return RemoteControlVncSettingsDefaults.CreateDefaultSettings();
        }

        response.EnsureSuccessStatusCode();
        return RemoteControlVncSettingsDefaults.Normalize(response.Content
            .ReadFromJsonAsync<RemoteControlVncSettingsSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult());
    }

    public void SaveRemoteControlVncSettings(RemoteControlVncSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/remote-control-vnc-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    public void SaveKioskPaymentMethodSettings(KioskPaymentMethodSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/kiosk-payment-method-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    public void SaveVanPaymentSettings(VanPaymentSettingsSnapshot settings)
    {
        using var response = Send(client => client.PutAsJsonAsync(
            "api/van-payment-settings",
            settings,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Staff settings are returned as raw JSON text, not parsed here. A 404 gives null, so callers
    /// can tell "nothing stored" from a failure, which throws.
    /// </summary>
    public string? LoadStaffSettingsJson()
    {
        using var response = Send(
            client => client.GetAsync("api/staff-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6),
            allowAlternateEndpoints: true);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public string InitializeStaffSettingsJson(string staffSettingsJson)
    {
        // The content is built outside the lambda and is disposed together with the response when
        // the method returns; the server's reply body is returned as text.
        using var content = new StringContent(staffSettingsJson, Encoding.UTF8, "application/json");
        using var response = Send(
            client => client.PostAsync("api/staff-settings/initialize", content)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// A short 6 second timeout keeps a login check from blocking for long. A null body throws with
    /// a message about an invalid login response.
    /// </summary>
    public StaffPasswordValidationResult ValidateStaffPassword(StaffPasswordValidationRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/staff-settings/validate-password",
                request,
                SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<StaffPasswordValidationResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("DB 서버의 로그인 확인 응답이 올바르지 않습니다.");
    }

    /// <summary>
    /// This uses the longest timeout in the file, 30 seconds. The 409 check must come before
    /// EnsureSuccessStatusCode, or a concurrent-edit conflict would surface as a generic
    /// HttpRequestException instead of the dedicated StaffSettingsConflictException.
    /// </summary>
    public string SaveStaffSettingsJson(string staffSettingsJson)
    {
        using var content = new StringContent(staffSettingsJson, Encoding.UTF8, "application/json");
        using var response = Send(
            client => client.PutAsync("api/staff-settings", content)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(30),
            allowAlternateEndpoints: true);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new StaffSettingsConflictException();
        }
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public MonthlySalesGoalSettings LoadMonthlySalesGoalSettings()
    {
        using var response = Send(
            client => client.GetAsync("api/monthly-sales-goal")
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // The server's value, possibly null, goes through the same Normalize used on save, so
        // loaded and saved settings follow the same rules.
        return MonthlySalesGoalSettings.Normalize(response.Content
            .ReadFromJsonAsync<MonthlySalesGoalSettings>(SerializerOptions)
            .GetAwaiter()
            .GetResult());
    }

    public MonthlySalesGoalSettings SaveMonthlySalesGoalSettings(MonthlySalesGoalSettings settings)
    {
        // Settings are normalized before sending and again on the reply. If Normalize of the reply
        // gives null, the locally normalized copy is returned.
        var normalized = MonthlySalesGoalSettings.Normalize(settings);
        using var response = Send(
            client => client.PutAsJsonAsync(
                    "api/monthly-sales-goal",
                    normalized,
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return MonthlySalesGoalSettings.Normalize(response.Content
            .ReadFromJsonAsync<MonthlySalesGoalSettings>(SerializerOptions)
            .GetAwaiter()
            .GetResult()) ?? normalized;
    }

    public DailySalesCloseCheckDay LoadDailySalesCloseChecks(DateTime date)
    {
        // The date is sent as a formatted key rather than a DateTime and is escaped for the query
        // string. The same key fills an empty day when the body is null, so the result always
        // names the requested date.
        var dateKey = DailySalesCloseCheckDocument.FormatDateKey(date);
        using var response = Send(
            client => client.GetAsync(
                    "api/daily-sales-close-checks?" +
                    $"date={Uri.EscapeDataString(dateKey)}")
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<DailySalesCloseCheckDay>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new DailySalesCloseCheckDay { Date = dateKey };
    }

    /// <summary>
    /// The server returns the updated day after the check is stored. A null body yields an empty
    /// day dated from update.Date, so the caller still gets a day object for that date.
    /// </summary>
    public DailySalesCloseCheckDay SaveDailySalesCloseCheck(
        DailySalesCloseCheckUpdate update)
    {
        using var response = Send(
            client => client.PutAsJsonAsync(
                    "api/daily-sales-close-checks",
                    update,
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<DailySalesCloseCheckDay>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new DailySalesCloseCheckDay { Date = update.Date };
    }
}
