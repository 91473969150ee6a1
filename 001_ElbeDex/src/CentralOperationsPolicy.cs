namespace ElbeDex;

/// <summary>
/// Defaults match the fallback that the verification-limits Normalize builds when it is given null,
/// and each lies inside the range that method clamps to.
/// </summary>
public sealed record CentralMobileVerificationLimits(
    int OtpResendSeconds = 30,
    int OtpPhonePerHour = 20,
    int OwnershipPhonePerHour = 0,
    int OtpIpPerHour = 0,
    int IdentityRequestsPerWindow = 30,
    int IdentityWindowMinutes = 10,
    int MobileRequestsPerMinute = 600);

public static class CentralSmsSettingsPolicy
{
    /// <summary>
    /// Returns null when the request passes and otherwise the first failing message, checking
    /// credit costs, then send limits, then verification limits; limit groups left null are not
    /// checked.
    /// </summary>
    public static string? Validate(CentralSmsSettingsUpdateRequest request)
    {
        if (request.SmsCreditCost is < 0 or > 1_000_000 ||
            request.LmsCreditCost is < 0 or > 1_000_000 ||
            request.MmsCreditCost is < 0 or > 1_000_000)
        {
            return "건당 크레딧은 0~1,000,000 사이 정수입니다.";
        }

        // A group counts as valid only if clamping leaves it unchanged, which relies on record
        // value equality; for example, MaxReceiversPerRequest 0 clamps to 1, so the records differ
        // and the request is rejected.
        if (request.SendLimits is { } sendLimits && sendLimits != Normalize(sendLimits))
        {
            return "문자 전송 제한을 확인해 주세요. 요청당 수신번호는 1~1,000개, 매장별 한도는 0~1,000,000건입니다.";
        }

        if (request.VerificationLimits is { } verificationLimits && verificationLimits != Normalize(verificationLimits))
        {
            return "인증 제한을 확인해 주세요. 재발송은 10~300초, 전화번호·본인인증 한도는 0~1,000회, IP 한도는 0~100,000회, 본인인증 기간은 1~60분, 앱 요청은 60~3,000회입니다.";
        }

        return null;
    }

    public static CentralSmsSendLimits Normalize(CentralSmsSendLimits? value)
    {
        // With null input this yields 1,000 receivers per request and zero for every store limit.
        var source = value ?? new CentralSmsSendLimits(1_000, 0, 0, 0);
        // The `with` copy clamps each listed field and keeps any other record members as given.
        return source with
        {
            MaxReceiversPerRequest = Math.Clamp(source.MaxReceiversPerRequest, 1, 1_000),
            StorePerMinute = Math.Clamp(source.StorePerMinute, 0, 1_000_000),
            StorePerHour = Math.Clamp(source.StorePerHour, 0, 1_000_000),
            StorePerDay = Math.Clamp(source.StorePerDay, 0, 1_000_000)
        };
    }

    public static CentralMobileVerificationLimits Normalize(CentralMobileVerificationLimits? value)
    {
        var source = value ?? new CentralMobileVerificationLimits(30, 20, 0, 0, 30, 10, 600);
        return source with
        {
            OtpResendSeconds = Math.Clamp(source.OtpResendSeconds, 10, 300),
            OtpPhonePerHour = Math.Clamp(source.OtpPhonePerHour, 0, 1_000),
            OwnershipPhonePerHour = Math.Clamp(source.OwnershipPhonePerHour, 0, 1_000),
            OtpIpPerHour = Math.Clamp(source.OtpIpPerHour, 0, 100_000),
            IdentityRequestsPerWindow = Math.Clamp(source.IdentityRequestsPerWindow, 0, 1_000),
            IdentityWindowMinutes = Math.Clamp(source.IdentityWindowMinutes, 1, 60),
            MobileRequestsPerMinute = Math.Clamp(source.MobileRequestsPerMinute, 60, 3_000)
        };
    }
}

public static class CentralSmsSendLogStatuses
{
    public const string Success = "success";
    public const string Partial = "partial";
    public const string Failed = "failed";
    public const string Rejected = "rejected";

    /// <summary>
    /// Matching trims whitespace and ignores case, so " FAILED " gives Failed; null, empty or any
    /// unrecognised text falls through to Success.
    /// </summary>
    public static string Normalize(string? status)
    {
        var value = status?.Trim() ?? string.Empty;
        return value.Equals(Partial, StringComparison.OrdinalIgnoreCase) ? Partial
            : value.Equals(Failed, StringComparison.OrdinalIgnoreCase) ? Failed
            : value.Equals(Rejected, StringComparison.OrdinalIgnoreCase) ? Rejected
            : Success;
    }
}

/// <summary>
/// LedgerEntryId defaults to empty, so callers may omit it.
/// </summary>
public sealed record CentralSmsSendLogSnapshot(
    string LogId,
    string CreatedAtUtc,
    string StoreId,
    string StoreName,
    string Source,
    string MaskedReceiver,
    int ReceiverCount,
    string MessageType,
    string Title,
    string Message,
    bool Success,
    string Status,
    bool TestMode,
    decimal ChargedCredits,
    string ResultMessage,
    string ProviderCode,
    string ProviderMessage,
    string ProviderMessageId,
    int ProviderSuccessCount,
    int ProviderErrorCount,
    string LedgerEntryId = "");

/// <summary>
/// Both members default to empty strings, so an instance can be built with no arguments.
/// </summary>
public sealed record CentralOpenAiSettingsSnapshot(
    string ApiKey = "",
    string UpdatedAtUtc = "");
