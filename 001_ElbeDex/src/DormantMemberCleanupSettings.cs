/*
 * Holds the settings for warning and automatically cleaning up members who have not visited for a
 * long time. Normalize brings stored values into allowed ranges and returns a new instance,
 * leaving its input unchanged. BuildSmsMessage fills the {매장명} and {정리일} placeholders of the
 * notice text.
 */
namespace ElbeDex;

/// <summary>장기 미이용 회원 정리 안내·자동 정리 설정</summary>
public sealed class DormantMemberCleanupSettings
{
    public const int DefaultDormantDays = 365;
    public const int DefaultAdvanceNoticeDays = 30;

    public const string DefaultSmsMessageTemplate =
        "[{매장명}] 장기 미이용 회원 안내드립니다. 회원님은 1년 이상 방문 이력이 없어 매장 개인정보 관리 정책에 따라 {정리일}부터 회원정보(이름·연락처 등 개인정보 포함) 삭제 절차가 시작될 예정입니다. 절차가 시작되면 로그인이 제한되고 30일 뒤 영구 삭제되어 복구할 수 없습니다. 계속 이용을 원하시면 {정리일} 전에 매장에 방문해 로그인해 주세요.";

    public bool IsAutoCleanupEnabled { get; set; }
    public bool IsAdvanceSmsEnabled { get; set; } = true;

    /// <summary>문자 본문. {매장명} {정리일} 치환 지원</summary>
    public string SmsMessageTemplate { get; set; } =
        "[{매장명}] 장기 미이용 회원 안내드립니다. 회원님은 1년 이상 방문 이력이 없어 매장 개인정보 관리 정책에 따라 {정리일}부터 회원정보(이름·연락처 등 개인정보 포함) 삭제 절차가 시작될 예정입니다. 절차가 시작되면 로그인이 제한되고 30일 뒤 영구 삭제되어 복구할 수 없습니다. 계속 이용을 원하시면 {정리일} 전에 매장에 방문해 로그인해 주세요.";

    public int DormantDays { get; set; } = DefaultDormantDays;
    public int AdvanceNoticeDays { get; set; } = DefaultAdvanceNoticeDays;

    public const int MaxSmsMessageLength = 2000;

    public static DormantMemberCleanupSettings Normalize(DormantMemberCleanupSettings? settings)
    {
        var normalized = settings ?? new DormantMemberCleanupSettings();
        var message = (normalized.SmsMessageTemplate ?? string.Empty).Trim();
        if (message.Length == 0)
        {
            message = DefaultSmsMessageTemplate;
        }
        else if (message.Length > MaxSmsMessageLength)
        {
            // Over-long text is cut to its first 2000 chars rather than rejected; blank text after
            // trimming falls back to the default template.
            message = message[..MaxSmsMessageLength];
        }

        // Zero or negative days fall back to 365, then the value is clamped to 90–3650; for
        // example, 30 becomes 90 and 5000 becomes 3650.
        var dormantDays = normalized.DormantDays <= 0 ? DefaultDormantDays : normalized.DormantDays;
        dormantDays = Math.Clamp(dormantDays, 90, 3650);

        var advanceDays = normalized.AdvanceNoticeDays <= 0 ? DefaultAdvanceNoticeDays : normalized.AdvanceNoticeDays;
        // The notice period is kept at least 7 days and below the dormant period; for example,
        // DormantDays 90 with AdvanceNoticeDays 120 yields 89.
        advanceDays = Math.Clamp(advanceDays, 7, Math.Max(7, dormantDays - 1));

        return new DormantMemberCleanupSettings
        {
            IsAutoCleanupEnabled = normalized.IsAutoCleanupEnabled,
            IsAdvanceSmsEnabled = normalized.IsAdvanceSmsEnabled,
            SmsMessageTemplate = message,
            DormantDays = dormantDays,
            AdvanceNoticeDays = advanceDays
        };
    }

    public static string BuildSmsMessage(string? template, string? cafeName, DateTime cleanupDateLocal)
    {
        var body = (template ?? string.Empty).Trim();
        if (body.Length == 0)
        {
            body = DefaultSmsMessageTemplate;
        }

        // A blank shop name becomes "PC방"; every occurrence of each placeholder is replaced by
        // ordinal match, and no length limit is applied here.
        var name = string.IsNullOrWhiteSpace(cafeName) ? "PC방" : cafeName.Trim();
        var dateText = cleanupDateLocal.ToString("yyyy-MM-dd");
        return body
            .Replace("{매장명}", name, StringComparison.Ordinal)
            .Replace("{정리일}", dateText, StringComparison.Ordinal);
    }
}
