/*
 * Decides when restriction-time announcements for youth or guest seats apply and what text is
 * spoken. The start and end of a window come from ClientEntryRestrictionAutoShutdownPolicy with
 * the Announcement switch. Text is either the operator's custom text, normalised and capped at 300
 * characters, or a built-in notice with times rendered for speech. ToStoredText stores an empty
 * value when the input equals the built-in text, so ResolveText keeps producing text that follows
 * the current times. BuildAudioHash keys cached speech audio on the normalised text.
 */
using System.Globalization;
using System.Text;

namespace ElbeDex;

public static class ClientEntryRestrictionAnnouncementPolicy
{
    public const int MaxTextLength = 300;

    /// <summary>
    /// The restriction must be enabled and the announcement flag must be explicitly true; any other
    /// value counts as off.
    /// </summary>
    public static bool IsYouthEnabled(ClientOperationSettingsSnapshot settings)
        => settings is not null
           && settings.YouthRestrictionEnabled
           && settings.YouthRestrictionAnnouncementEnabled == true;

    public static bool IsGuestEnabled(ClientOperationSettingsSnapshot settings)
        => settings is not null
           && settings.GuestRestrictionEnabled
           && settings.GuestRestrictionAnnouncementEnabled == true;

    public static string? NormalizeStoredText(string? text)
        => text is null ? null : NormalizeText(text);

    /// <summary>
    /// Runs of whitespace or control characters collapse into one space, and leading and trailing
    /// runs are dropped, e.g. "  a\t\n b  " becomes "a b".
    /// </summary>
    public static string NormalizeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // The space is only remembered after visible text; a trailing run never gets
                // appended because no character follows it.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(character);
        }

        var normalized = builder.ToString();
        // The limit is applied after collapsing, so it counts the cleaned characters.
        return normalized.Length <= MaxTextLength ? normalized : normalized[..MaxTextLength];
    }

    public static string DefaultText(string kind, string startTime, string endTime)
    {
        var start = SpeakTime(startTime);
        var end = SpeakTime(endTime);
        return kind == "guest"
            ? $"안내 말씀 드립니다. 잠시 후 {start}부터 {end}까지는 비회원 이용 제한 시간입니다. 이용 중인 비회원 손님께서는 이용을 정리해 주시기 바랍니다."
            : $"안내 말씀 드립니다. 잠시 후 {start}부터 {end}까지는 청소년 이용 제한 시간입니다. 청소년 회원께서는 이용을 정리해 주시기 바랍니다.";
    }

    public static string DefaultLateText(string kind, string startTime, string endTime)
    {
        var start = SpeakTime(startTime);
        var end = SpeakTime(endTime);
        return kind == "guest"
            ? $"안내 말씀 드립니다. 지금은 {start}부터 {end}까지 비회원 이용 제한 시간입니다. 이용 중인 비회원 손님께서는 이용을 정리해 주시기 바랍니다."
            : $"안내 말씀 드립니다. 지금은 {start}부터 {end}까지 청소년 이용 제한 시간입니다. 청소년 회원께서는 이용을 정리해 주시기 바랍니다.";
    }

    public static string SpeakTime(string time)
    {
        if (TimeSpan.TryParseExact(
                (time ?? string.Empty).Trim(),
                ["hh\\:mm", "h\\:mm"],
                CultureInfo.InvariantCulture,
                out var output))
        {
            // "09:30" becomes "9시 30분" and "21:00" becomes "21시". Input that does not parse, such
            // as "24:00" or "9시", is returned trimmed and unchanged.
            return output.Minutes == 0
                ? $"{output.Hours}시"
                : $"{output.Hours}시 {output.Minutes}분";
        }
        return (time ?? string.Empty).Trim();
    }

    public static string ResolveText(ClientOperationSettingsSnapshot settings, string kind, bool isLate = false)
    {
        // A non-empty custom text for the kind wins; otherwise the built-in text is built from the
        // normalised start and end times.
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        var guest = kind == "guest";
        var custom = NormalizeText(guest
            ? normalized.GuestRestrictionAnnouncementText
            : normalized.YouthRestrictionAnnouncementText);
        if (custom.Length > 0) return custom;
        var start = guest ? normalized.GuestRestrictionStartTime : normalized.YouthRestrictionStartTime;
        var end = guest ? normalized.GuestRestrictionEndTime : normalized.YouthRestrictionEndTime;
        return isLate
            ? DefaultLateText(kind, start, end)
            : DefaultText(kind, start, end);
    }

    public static string ToStoredText(
        string? input,
        string kind,
        string startTime,
        string endTime)
    {
        var normalized = NormalizeText(input);
        // Only the on-time text is compared here; text matching the late variant is stored as
        // custom.
        return string.Equals(normalized, DefaultText(kind, startTime, endTime), StringComparison.Ordinal)
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// The text is normalised first, so inputs that differ only in spacing share one audio key.
    /// </summary>
    public static string BuildAudioHash(string text)
        => TtsAudioCacheKey.BuildServerKey(NormalizeText(text));

    public static bool IsKnownKind(string kind)
        => kind is "youth" or "guest";

    public static bool TryGetUpcoming(
        ClientOperationSettingsSnapshot settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        TimeSpan lead,
        out string kind,
        out DateTime startsAt,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
        => ClientEntryRestrictionAutoShutdownPolicy.TryGetUpcomingWindow(
            settings,
            isGuest,
            birthDate,
            ageCategory,
            localNow,
            lead,
            ClientEntryRestrictionSwitch.Announcement,
            out kind,
            out startsAt,
            isIdentityChecked,
            isParentAccompanied);

    /// <summary>
    /// True when a window starts within AdvanceNoticeLead or is already running. The identity-check
    /// and parent flags keep their default of false.
    /// </summary>
    public static bool IsImminent(
        ClientOperationSettingsSnapshot settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow)
        => TryGetUpcoming(
               settings,
               isGuest,
               birthDate,
               ageCategory,
               localNow,
               ClientEntryRestrictionAutoShutdownPolicy.AdvanceNoticeLead,
               out _,
               out _)
           || IsActive(settings, isGuest, birthDate, ageCategory, localNow, out _, out _);

    public static bool IsActive(
        ClientOperationSettingsSnapshot settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        out string kind,
        out DateTime windowStart,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
        => ClientEntryRestrictionAutoShutdownPolicy.TryGetActiveWindow(
            settings,
            isGuest,
            birthDate,
            ageCategory,
            localNow,
            ClientEntryRestrictionSwitch.Announcement,
            out kind,
            out windowStart,
            isIdentityChecked,
            isParentAccompanied);
}

public sealed record ClientEntryRestrictionAnnouncementDecision(
    bool ShouldPlay,
    string Kind,
    string Text,
    string AudioHash,
    bool IsLate)
{
    /// <summary>
    /// Shared "do not play" result with empty fields.
    /// </summary>
    public static ClientEntryRestrictionAnnouncementDecision None { get; } = new(
        ShouldPlay: false,
        Kind: string.Empty,
        Text: string.Empty,
        AudioHash: string.Empty,
        IsLate: false);
}
