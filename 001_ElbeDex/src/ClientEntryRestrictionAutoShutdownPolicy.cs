/*
 * Decides whether a member falls under an active or soon-opening youth or guest restriction
 * window, with the announcement and auto-shutdown features judged separately by their own
 * switches, and builds the Korean settlement and notice texts. Every window query goes through
 * TryResolveRestriction, which normalizes the settings, exempts ID-checked members and
 * parent-accompanied non-guests, and picks the guest or youth start and end times. Time math then
 * anchors the start either to its latest occurrence at or before now (active) or to its next
 * occurrence after now (upcoming). A window whose start equals its end is never reported as active
 * or upcoming. The class also merges partial settings pushes and builds the session key the
 * announcement scheduler compares.
 */
using System;
using System.Globalization;

namespace ElbeDex;

public static class ClientEntryRestrictionAutoShutdownPolicy
{
    /// <summary>Auto-shutdown member kind identifiers shared with the settlement message layer.</summary>
    public const string YouthKind = "youth";
    public const string GuestKind = "guest";

    /// <summary>
    /// Five minutes, used both as the advance-notice window and as the minute count spoken in the
    /// late notice.
    /// </summary>
    public static readonly TimeSpan AdvanceNoticeLead = TimeSpan.FromMinutes(5);

    public static bool IsYouthAutoShutdownEnabled(ClientOperationSettingsSnapshot? settings)
    {
        // Both the restriction and its auto-shutdown switch must be true; a null snapshot or a
        // null switch fails the property pattern and yields false.
        return settings is { YouthRestrictionEnabled: true, YouthRestrictionAutoShutdownEnabled: true };
    }

    public static bool IsGuestAutoShutdownEnabled(ClientOperationSettingsSnapshot? settings)
    {
        return settings is { GuestRestrictionEnabled: true, GuestRestrictionAutoShutdownEnabled: true };
    }

    /// <summary>
    /// Equal, parseable start and end times, such as "00:00"~"00:00", count as all-day; if either
    /// time fails to parse, the window is not all-day.
    /// </summary>
    public static bool IsAllDayWindow(string? startTime, string? endTime)
    {
        return TryParseTime(startTime, out var start)
               && TryParseTime(endTime, out var end)
               && start == end;
    }

    public static bool TryGetActiveWindowStart(
        bool enabled,
        string? startTime,
        string? endTime,
        DateTime localNow,
        out DateTime windowStart)
    {
        windowStart = default;

        // An all-day window returns false before IsNowRestricted is consulted, so callers never
        // get a window start for it; an unparseable start also returns false.
        if (IsAllDayWindow(startTime, endTime)
            || !ClientAccessRestrictionSettings.IsNowRestricted(enabled, startTime, endTime, localNow)
            || !TryParseTime(startTime, out var start))
        {
            return false;
        }

        // The window may have opened yesterday, so anchor to the latest occurrence of the
        // start time at or before now.
        windowStart = localNow.Date + start;
        // Example: window 22:00~06:00 with now at 01:30. Today's 22:00 is later than now, so the
        // start moves back to yesterday's 22:00.
        if (windowStart > localNow)
        {
            windowStart = windowStart.AddDays(-1);
        }

        return true;
    }

    /// <summary>
    /// Wrapper over TryGetActiveWindow with the AutoShutdown switch: true means the member is
    /// inside a window that should be settled now.
    /// </summary>
    public static bool ShouldAutoSettle(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        out string kind,
        out DateTime windowStart,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        return TryGetActiveWindow(
            settings,
            isGuest,
            birthDate,
            ageCategory,
            localNow,
            ClientEntryRestrictionSwitch.AutoShutdown,
            out kind,
            out windowStart,
            isIdentityChecked,
            isParentAccompanied);
    }

    /// <summary>
    /// Whether member counts' <paramref name="feature"/> switch (안내방송 or 자동 정산) is on
    /// now, resolving the window bounds, so the announcement and the shutdown
    /// activate off their own switches.
    /// </summary>
    public static bool TryGetActiveWindow(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        ClientEntryRestrictionSwitch feature,
        out string kind,
        out DateTime windowStart,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        // Outs are reset first, so every false return leaves an empty kind and a default time.
        kind = string.Empty;
        windowStart = default;

        // The feature switch is already checked inside TryResolveRestriction, so the window start
        // is resolved here with enabled forced to true.
        if (!TryResolveRestriction(
                settings,
                isGuest,
                birthDate,
                ageCategory,
                localNow,
                isIdentityChecked,
                isParentAccompanied,
                feature,
                out var resolvedKind,
                out var startTime,
                out var endTime)
            || !TryGetActiveWindowStart(true, startTime, endTime, localNow, out windowStart))
        {
            return false;
        }

        kind = resolvedKind;
        return true;
    }

    /// <summary>
    /// Whether the member count has an active window that starts within
    /// <paramref name="lead"/> (e.g. advance 자동 정산 notice: 10:00~10:05).
    /// </summary>
    public static bool TryGetUpcomingAutoShutdown(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        TimeSpan lead,
        out string kind,
        out DateTime startsAt,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        return TryGetUpcomingWindow(
            settings,
            isGuest,
            birthDate,
            ageCategory,
            localNow,
            lead,
            ClientEntryRestrictionSwitch.AutoShutdown,
            out kind,
            out startsAt,
            isIdentityChecked,
            isParentAccompanied);
    }

    /// <summary>
    /// Whether member counts' <paramref name="feature"/> switch has an upcoming (not yet
    /// active) window within <paramref name="lead"/>, resolving the upcoming bounds.
    /// </summary>
    public static bool TryGetUpcomingWindow(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        TimeSpan lead,
        ClientEntryRestrictionSwitch feature,
        out string kind,
        out DateTime startsAt,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        // Outs are reset first, so an early false leaves an empty kind and a default time.
        kind = string.Empty;
        startsAt = default;

        // Only a window that is not yet in effect counts as upcoming; a window already in effect
        // is left to TryGetActiveWindow.
        if (!TryResolveRestriction(
                settings,
                isGuest,
                birthDate,
                ageCategory,
                localNow,
                isIdentityChecked,
                isParentAccompanied,
                feature,
                out var resolvedKind,
                out var startTime,
                out var endTime)
            || IsAllDayWindow(startTime, endTime)
            || ClientAccessRestrictionSettings.IsNowRestricted(true, startTime, endTime, localNow)
            || !TryParseTime(startTime, out var start))
        {
            return false;
        }

        // Example: start 10:00, now 09:57, so startsAt is 10:00, 3 minutes is within the 5-minute
        // lead, and the method returns true. With start 00:01 and now 23:58, today's 00:01 is
        // already past, so startsAt becomes tomorrow's 00:01, also 3 minutes away.
        startsAt = localNow.Date + start;
        if (startsAt <= localNow)
        {
            startsAt = startsAt.AddDays(1);
        }

        kind = resolvedKind;
        // kind is filled even when the window is farther than lead away and the method returns
        // false.
        return startsAt - localNow <= lead;
    }

    public static bool IsAutoShutdownImminent(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        // Imminent means either inside an auto-shutdown window or within AdvanceNoticeLead of one;
        // both checks use the auto-shutdown switches, not the announcement ones.
        return ShouldAutoSettle(settings, isGuest, birthDate, ageCategory,
                   localNow, out _, out _, isIdentityChecked, isParentAccompanied)
               || TryGetUpcomingAutoShutdown(
                   settings, isGuest, birthDate, ageCategory, localNow,
                   AdvanceNoticeLead, out _, out _, isIdentityChecked, isParentAccompanied);
    }

    public static string CreateSettlementMessage(string? kind, ClientOperationSettingsSnapshot? settings)
    {
        // The shown hours come from the normalized settings, so a null snapshot still yields
        // times; any kind other than GuestKind, null included, produces the youth message.
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        return kind == GuestKind
            ? $"비회원 이용 제한 시간({normalized.GuestRestrictionStartTime}~{normalized.GuestRestrictionEndTime})이 되어 자동 정산 후 PC를 종료합니다."
            : $"청소년 이용 제한 시간({normalized.YouthRestrictionStartTime}~{normalized.YouthRestrictionEndTime})이 되어 자동 정산 후 PC를 종료합니다.";
    }

    public static string CreateAdvanceNoticeMessage(string? kind, DateTime startsAt)
    {
        // The "HH:mm" format with InvariantCulture gives a 24-hour clock, for example 22:00.
        var clock = startsAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        return $"{clock}부터 {Who(kind)} 이용 제한 시간입니다. {clock}에 자동으로 정산하고 PC를 종료하니 이용을 정리해 주세요.{GuestTimeNote(kind)}";
    }

    public static string CreateLateNoticeMessage(string? kind, ClientOperationSettingsSnapshot? settings)
    {
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        var hours = kind == GuestKind
            ? $"{normalized.GuestRestrictionStartTime}~{normalized.GuestRestrictionEndTime}"
            : $"{normalized.YouthRestrictionStartTime}~{normalized.YouthRestrictionEndTime}";
        // The cast truncates fractional minutes; with the 5-minute lead this is 5.
        var leadMinutes = (int)AdvanceNoticeLead.TotalMinutes;
        return $"지금은 {Who(kind)} 이용 제한 시간({hours})입니다. {leadMinutes}분 뒤 자동으로 정산하고 PC를 종료하니 이용을 정리해 주세요.{GuestTimeNote(kind)}";
    }

    private static string Who(string? kind)
    {
        return kind == GuestKind ? "비회원" : "청소년";
    }

    private static string GuestTimeNote(string? kind)
    {
        return kind == GuestKind ? " 남은 비회원 시간은 종료 후 다시 쓸 수 없습니다." : string.Empty;
    }

    private static bool TryResolveRestriction(
        ClientOperationSettingsSnapshot? settings,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        bool isIdentityChecked,
        bool isParentAccompanied,
        ClientEntryRestrictionSwitch feature,
        out string kind,
        out string startTime,
        out string endTime)
    {
        // All three outs start empty, so every false path returns empty strings.
        kind = string.Empty;
        startTime = string.Empty;
        endTime = string.Empty;
        if (settings is null)
        {
            return false;
        }

        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        // A member who presented a valid ID while the identity check is enabled
        // 입장 제한을 받지 않는다.
        if (isIdentityChecked && SeatIdentityCheckPolicy.IsEnabled(normalized))
        {
            // The exemption is checked against the normalized settings, so it depends only on the
            // identity-check switch, not on the feature being evaluated.
            return false;
        }

        // A 부모님 동반 좌석 is a 유료 adult member (비회원 계산): the 청소년
        // restriction must not auto-shutdown the parent. The 비회원 limit (which
        // the parent IS subject to) still applies.
        if (isParentAccompanied && !isGuest)
        {
            // This exemption applies only to non-guests, so a parent-accompanied guest still
            // resolves to the guest window below.
            return false;
        }

        // The feature picks which switch pair governs: Announcement reads the announcement
        // policy's flags, and any other value reads the auto-shutdown flags.
        var guestEnabled = feature == ClientEntryRestrictionSwitch.Announcement
            ? ClientEntryRestrictionAnnouncementPolicy.IsGuestEnabled(normalized)
            : IsGuestAutoShutdownEnabled(normalized);
        var youthEnabled = feature == ClientEntryRestrictionSwitch.Announcement
            ? ClientEntryRestrictionAnnouncementPolicy.IsYouthEnabled(normalized)
            : IsYouthAutoShutdownEnabled(normalized);

        // Guests take the guest window regardless of birth date; non-guests need the youth switch
        // and a youth classification from the birth date or age category at localNow.
        if (isGuest)
        {
            if (!guestEnabled)
            {
                return false;
            }

            kind = GuestKind;
            startTime = normalized.GuestRestrictionStartTime;
            endTime = normalized.GuestRestrictionEndTime;
            return true;
        }

        if (!youthEnabled
            || !MemberIdentityVerificationPolicy.IsYouthMember(
                birthDate,
                ageCategory,
                localNow))
        {
            return false;
        }

        kind = YouthKind;
        startTime = normalized.YouthRestrictionStartTime;
        endTime = normalized.YouthRestrictionEndTime;
        return true;
    }

    /// <summary>
    /// Accepts "09:05" or "9:05" after trimming, and null becomes an empty string that fails. The
    /// range check keeps the result within a single day.
    /// </summary>
    private static bool TryParseTime(string? value, out TimeSpan time)
    {
        return TimeSpan.TryParseExact(
                   (value ?? string.Empty).Trim(),
                   new[] { @"hh\:mm", @"h\:mm" },
                   CultureInfo.InvariantCulture,
                   out time)
               && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
    }

    /// <summary>
    /// The key joins the trimmed owner id and the start time's ticks with a pipe; for example,
    /// owner " u1 " with the default start gives "u1|0". The scheduler clears its announced window
    /// whenever this key changes.
    /// </summary>
    public static ClientEntryRestrictionSession CreateSession(
        bool isLoggedIn,
        bool isGuest,
        string? birthDate,
        string? ageCategory,
        DateTime localNow,
        bool isUsageEndExcluded,
        string? ownerId = null,
        DateTime sessionStartedLocal = default,
        bool isIdentityChecked = false,
        bool isParentAccompanied = false)
    {
        return new ClientEntryRestrictionSession(
            isLoggedIn,
            isGuest,
            birthDate,
            ageCategory,
            localNow,
            isUsageEndExcluded,
            (ownerId ?? string.Empty).Trim() + "|"
            + sessionStartedLocal.Ticks.ToString(CultureInfo.InvariantCulture),
            isIdentityChecked,
            isParentAccompanied);
    }

    /// <summary>
    /// Keeps the existing settings' auto-shutdown switches when an incoming settings snapshot
    /// (e.g. an older server) omits them, so a partial push cannot wipe enabled switches.
    /// </summary>
    public static ClientOperationSettingsSnapshot? PreserveIfMissing(
        ClientOperationSettingsSnapshot? existing,
        ClientOperationSettingsSnapshot? incoming)
    {
        // With no existing snapshot there is nothing to carry over, so incoming is returned
        // unchanged, including null.
        if (existing is null)
        {
            return incoming;
        }

        // Each listed nullable field takes incoming's value unless it is null, and then falls back
        // to existing. The list covers identity-check, announcement and restricted-hours
        // reservation fields as well as the auto-shutdown switches. When incoming is null, a blank
        // snapshot built from an empty string receives the existing values, and its other fields
        // keep their record defaults.
        return (incoming ?? new ClientOperationSettingsSnapshot(string.Empty)) with
        {
            YouthRestrictionAutoShutdownEnabled =
                incoming?.YouthRestrictionAutoShutdownEnabled
                    ?? existing.YouthRestrictionAutoShutdownEnabled,
            GuestRestrictionAutoShutdownEnabled =
                incoming?.GuestRestrictionAutoShutdownEnabled
                    ?? existing.GuestRestrictionAutoShutdownEnabled,
            IdentityCheckEnabled = incoming?.IdentityCheckEnabled
                                   ?? existing.IdentityCheckEnabled,
            YouthRestrictionAnnouncementEnabled =
                incoming?.YouthRestrictionAnnouncementEnabled
                    ?? existing.YouthRestrictionAnnouncementEnabled,
            YouthRestrictionAnnouncementText =
                incoming?.YouthRestrictionAnnouncementText
                    ?? existing.YouthRestrictionAnnouncementText,
            GuestRestrictionAnnouncementEnabled =
                incoming?.GuestRestrictionAnnouncementEnabled
                    ?? existing.GuestRestrictionAnnouncementEnabled,
            GuestRestrictionAnnouncementText =
                incoming?.GuestRestrictionAnnouncementText
                    ?? existing.GuestRestrictionAnnouncementText,
            RestrictedHoursDefaultReservationEnabled =
                incoming?.RestrictedHoursDefaultReservationEnabled
                    ?? existing.RestrictedHoursDefaultReservationEnabled,
            RestrictedHoursReservationTimeMode =
                incoming?.RestrictedHoursReservationTimeMode
                    ?? existing.RestrictedHoursReservationTimeMode,
            RestrictedHoursReservationStartTime =
                incoming?.RestrictedHoursReservationStartTime
                    ?? existing.RestrictedHoursReservationStartTime,
            RestrictedHoursReservationEndTime =
                incoming?.RestrictedHoursReservationEndTime
                    ?? existing.RestrictedHoursReservationEndTime,
        };
    }

    /// <summary>
    /// True when the settings snapshot is missing any enforcement-relevant field (e.g. built on an
    /// older server that predates auto-shutdown fields), so a stale-but-richer cached snapshot is
    /// not overwritten by it.
    /// </summary>
    public static bool HasMissingFields(ClientOperationSettingsSnapshot settings)
    {
        // The eleven fields checked here are the same ones PreserveIfMissing carries over, so one
        // null among them marks the snapshot as partial.
        if (settings.YouthRestrictionAutoShutdownEnabled is null
            || settings.GuestRestrictionAutoShutdownEnabled is null)
        {
            return true;
        }
        if (settings.IdentityCheckEnabled is null)
        {
            return true;
        }

        if (settings.YouthRestrictionAnnouncementEnabled is null
            || settings.YouthRestrictionAnnouncementText is null
            || settings.GuestRestrictionAnnouncementEnabled is null
            || settings.GuestRestrictionAnnouncementText is null)
        {
            return true;
        }

        return settings.RestrictedHoursDefaultReservationEnabled is null
               || settings.RestrictedHoursReservationTimeMode is null
               || settings.RestrictedHoursReservationStartTime is null
               || settings.RestrictedHoursReservationEndTime is null;
    }
}
