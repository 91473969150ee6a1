/*
 * Defines the line markers that carry control signals inside a seat session's free-text usage
 * field, recognizes those lines, and keeps them when that text has to be shortened. Exact markers
 * must equal a whole trimmed line, while prefix markers carry '|'-separated payloads after the
 * prefix. BuildResumeOrderLookupStartMarker writes a two-timestamp marker,
 * TryGetResumeOrderLookupStartLocal reads it back, and ResolveOrderLookupStartLocal decides
 * whether it still applies to the current session. ResolveResumeOrderLookupStartUtc computes the
 * start time to store from a settlement's used minutes and order times.
 * TruncatePreservingControlMarkers caps text length while keeping marker, lock and room-login-wait
 * lines.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static class SeatSessionControlMarkers
{
    public const string RemoteSettlement = "__REMOTE_SETTLE__";
    public const string SessionExpired = "__SESSION_EXPIRED__";
    public const string SessionMoved = "__SESSION_MOVED__";
    public const string ScreenOpen = "__SCREEN_OPEN__";
    public const string ScreenClose = "__SCREEN_CLOSE__";
    public const string ScreenUnlock = "__SCREEN_UNLOCK__";
    public const string MaintenanceOpen = "__MAINTENANCE_OPEN__";
    public const string SeatMaintenance = "__SEAT_MAINTENANCE__";
    public const string PcCheckMaintenancePrefix = "__PC_CHECK_MAINTENANCE__|";
    public const string SeatPowerOff = "__SEAT_POWER_OFF__";
    public const string SeatRestart = "__SEAT_RESTART__";
    public const string ClientProgramRestart = "__CLIENT_PROGRAM_RESTART__";
    public const string ClientMacAddressPrefix = "__CLIENT_MAC__|";
    public const string SeatMoveAllowed = "__SEAT_MOVE_ALLOWED__";
    public const string SeatMoveConfirmed = "__SEAT_MOVE_CONFIRMED__";
    public const string SettlementCancelResume = "__SETTLEMENT_CANCEL_RESUME__";
    public const string ClientUsageEndedSettlement = "__CLIENT_USAGE_ENDED_SETTLEMENT__";
    public const string FinalSettlementOwnerPrefix = "__FINAL_SETTLEMENT_OWNER__|";
    public const string ClientFreshLogin = "__CLIENT_FRESH_LOGIN__";
    public const string PostSettlementGenerationPrefix = "__POST_SETTLEMENT_GENERATION__|";
    public const string RestrictedHoursReserved = "__RESTRICTED_HOURS_RESERVED__";
    public const string RestrictedHoursReleaseRequest = "__RESTRICTED_HOURS_RELEASE_REQUEST__";
    public const string RestrictedHoursReleasedPrefix = "__RESTRICTED_HOURS_RELEASED__|";
    public const string ResumeOrderLookupStartPrefix = "__RESUME_ORDER_LOOKUP_START__|";
    public const string LockPrefix = "__LOCK__|";

    /// <summary>
    /// The result is the prefix followed by two invariant-culture "yyyy-MM-dd HH:mm:ss" values
    /// joined by '|', the exact pattern TryParseMarkerLocalTime accepts, so both methods must keep
    /// the same format.
    /// </summary>
    public static string BuildResumeOrderLookupStartMarker(
        System.DateTime originalEntryLocal,
        System.DateTime sessionEntryLocal)
    {
        return ResumeOrderLookupStartPrefix
            + originalEntryLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            + "|"
            + sessionEntryLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null ProductOrderDetails counts as empty, and order times that fail round-trip parsing are
    /// skipped rather than failing the call; the parsed times are then passed to the overload
    /// below.
    /// </summary>
    public static System.DateTime ResolveResumeOrderLookupStartUtc(
        SeatSettlementDetailSnapshot settlement,
        System.DateTime settledAtUtc)
    {
        List<System.DateTime> orderedAtUtcs = [];

        foreach (SeatSettlementProductOrderDetailSnapshot item in settlement.ProductOrderDetails ?? [])
        {
            if (!System.DateTime.TryParse(
                    item.OrderedAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out System.DateTime parsed))
            {
                continue;
            }

            // A time without zone information is stamped as UTC, not converted from local time;
            // times with a zone are converted to UTC.
            orderedAtUtcs.Add(parsed.Kind == System.DateTimeKind.Unspecified
                ? System.DateTime.SpecifyKind(parsed, System.DateTimeKind.Utc)
                : parsed.ToUniversalTime());
        }

        return ResolveResumeOrderLookupStartUtc(
            settledAtUtc,
            settlement.ActualUsedMinutes,
            orderedAtUtcs);
    }

    /// <summary>
    /// The start begins at settlement time minus used minutes, with negative minutes clamped to
    /// zero. Any order earlier than that start but no more than one day before settlement pulls the
    /// start back. Example: settled 12:00 UTC with 90 minutes used gives 10:30; an order at 10:00
    /// moves it to 10:00, while an order 26 hours earlier is ignored.
    /// </summary>
    public static System.DateTime ResolveResumeOrderLookupStartUtc(
        System.DateTime settledAtUtc,
        int actualUsedMinutes,
        IEnumerable<System.DateTime> orderedAtUtcs)
    {
        System.DateTime settledAtUniversal = settledAtUtc.Kind == System.DateTimeKind.Unspecified
            ? System.DateTime.SpecifyKind(settledAtUtc, System.DateTimeKind.Utc)
            : settledAtUtc.ToUniversalTime();
        System.DateTime startUtc = settledAtUniversal
            .AddMinutes(-System.Math.Max(0, actualUsedMinutes));
        System.DateTime minOrderedAtUtc = settledAtUniversal.AddDays(-1);

        foreach (System.DateTime orderedAtUtc in orderedAtUtcs ?? [])
        {
            if (orderedAtUtc < startUtc && orderedAtUtc >= minOrderedAtUtc)
            {
                startUtc = orderedAtUtc;
            }
        }

        return startUtc;
    }

    /// <summary>
    /// Same lookup without the recorded session entry time.
    /// </summary>
    public static bool TryGetResumeOrderLookupStartLocal(
        string? gameUsageInfo,
        out System.DateTime startLocal)
    {
        return TryGetResumeOrderLookupStartLocal(gameUsageInfo, out startLocal, out _);
    }

    public static bool TryGetResumeOrderLookupStartLocal(
        string? gameUsageInfo,
        out System.DateTime startLocal,
        out System.DateTime? sessionEntryLocal)
    {
        startLocal = System.DateTime.MinValue;
        sessionEntryLocal = null;

        // Lines are trimmed and empty ones dropped; only the first line starting with the prefix
        // counts, and any later ones are ignored.
        string? line = (gameUsageInfo ?? string.Empty)
            .Split(
                ["\r\n", "\n"],
                System.StringSplitOptions.RemoveEmptyEntries
                | System.StringSplitOptions.TrimEntries)
            .FirstOrDefault(item => item.StartsWith(
                ResumeOrderLookupStartPrefix,
                System.StringComparison.Ordinal));
        if (line is null)
        {
            return false;
        }

        string[] parts = line[ResumeOrderLookupStartPrefix.Length..]
            .Split('|', System.StringSplitOptions.TrimEntries);
        // The first field must parse or the whole marker is rejected; the second field is
        // optional, so an unparseable second field leaves sessionEntryLocal null but still returns
        // true.
        if (parts.Length == 0 || !TryParseMarkerLocalTime(parts[0], out System.DateTime parsedStart))
        {
            return false;
        }

        if (parts.Length > 1 && TryParseMarkerLocalTime(parts[1], out System.DateTime parsedSessionEntry))
        {
            sessionEntryLocal = parsedSessionEntry;
        }

        startLocal = parsedStart;
        return true;
    }

    /// <summary>
    /// Without a marker the session start is used. A marker with no session entry yields the later
    /// of the two times. A marker with a session entry applies only if that entry is within 60
    /// seconds of the current session start; otherwise it is taken to belong to another session.
    /// Example: entry 09:00:30 against session 09:00:00 is 30 s apart, so the marker start is
    /// returned even if it is earlier than the session start; 09:02:00 is 120 s apart, so the
    /// session start is returned.
    /// </summary>
    public static System.DateTime ResolveOrderLookupStartLocal(
        string? gameUsageInfo,
        System.DateTime sessionStartLocal)
    {
        if (!TryGetResumeOrderLookupStartLocal(
                gameUsageInfo,
                out System.DateTime markerStart,
                out System.DateTime? markerSessionEntry))
        {
            return sessionStartLocal;
        }

        if (markerSessionEntry is null)
        {
            return markerStart > sessionStartLocal ? markerStart : sessionStartLocal;
        }

        if (System.Math.Abs((markerSessionEntry.Value - sessionStartLocal).TotalSeconds) >= 60)
        {
            return sessionStartLocal;
        }

        return markerStart;
    }

    /// <summary>
    /// Only the exact invariant pattern is accepted after trimming; the result has Unspecified kind
    /// because marker times are local wall-clock values.
    /// </summary>
    private static bool TryParseMarkerLocalTime(string value, out System.DateTime parsed)
    {
        if (!System.DateTime.TryParseExact(
                (value ?? string.Empty).Trim(),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out System.DateTime localValue))
        {
            parsed = System.DateTime.MinValue;
            return false;
        }

        parsed = System.DateTime.SpecifyKind(localValue, System.DateTimeKind.Unspecified);
        return true;
    }

    /// <summary>
    /// Null or whitespace-only lines are never markers. Comparison is ordinal and case-sensitive,
    /// and prefix markers match with any payload.
    /// </summary>
    public static bool IsControlMarkerLine(string? line)
    {
        string trimmed = (line ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        return ExactMarkerLines.Any(marker => string.Equals(
                trimmed,
                marker,
                System.StringComparison.Ordinal))
            || PrefixMarkerLines.Any(prefix => trimmed.StartsWith(
                prefix,
                System.StringComparison.Ordinal));
    }

    /// <summary>
    /// A non-positive limit yields an empty string, and text already within the limit is returned
    /// unchanged, keeping its original line endings. Longer text is split into the first lock line,
    /// the first room-login-wait line, distinct other marker lines, and ordinary content lines.
    /// </summary>
    public static string TruncatePreservingControlMarkers(string? value, int maxLength)
    {
        string text = value ?? string.Empty;
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        if (text.Length <= maxLength)
        {
            return text;
        }

        string[] lines = text.Split(["\r\n", "\n"], System.StringSplitOptions.None);
        string lockLine = string.Empty;
        string roomLoginWaitLine = string.Empty;
        List<string> markerLines = [];
        List<string> contentLines = [];

        foreach (string line in lines)
        {
            if (IsControlMarkerLine(line))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith(LockPrefix, System.StringComparison.Ordinal))
                {
                    // Only the first lock line is kept; repeated copies of other markers are
                    // dropped by ordinal comparison.
                    lockLine = lockLine.Length == 0 ? trimmed : lockLine;
                }
                else if (!markerLines.Contains(trimmed, System.StringComparer.Ordinal))
                {
                    markerLines.Add(trimmed);
                }

                continue;
            }

            // The room-login-wait line is not a control marker for IsControlMarkerLine, but it is
            // still reserved here and never counted as content.
            if (line.Trim().StartsWith("__ROOM_LOGIN_WAIT__", System.StringComparison.Ordinal))
            {
                roomLoginWaitLine = roomLoginWaitLine.Length == 0
                    ? line.Trim()
                    : roomLoginWaitLine;
                continue;
            }

            contentLines.Add(line);
        }

        // A lock line that alone fills the limit is cut to the limit and everything else is
        // dropped.
        if (lockLine.Length >= maxLength)
        {
            return lockLine[..maxLength];
        }

        string markerText = string.Join("\n", markerLines);
        // Each reserved line is counted with one newline separator.
        int reservedLength = (lockLine.Length == 0 ? 0 : lockLine.Length + 1)
            + (roomLoginWaitLine.Length == 0 ? 0 : roomLoginWaitLine.Length + 1);
        // When reserved lines and markers fill the limit, content is dropped entirely.
        if (reservedLength + markerText.Length >= maxLength)
        {
            // The room-wait line goes first, the lock line is placed before it only if it still
            // fits, and markers are added greedily in order. A marker that does not fit is
            // skipped, so a later, shorter one can still be kept. Example: limit 40, room-wait 25,
            // lock 10 gives 36; a 5-character marker would reach 42 and is skipped.
            if (roomLoginWaitLine.Length > 0 && roomLoginWaitLine.Length <= maxLength)
            {
                List<string> compactLines = [roomLoginWaitLine];
                int compactLength = roomLoginWaitLine.Length;
                if (lockLine.Length > 0 && compactLength + 1 + lockLine.Length <= maxLength)
                {
                    compactLines.Insert(0, lockLine);
                    compactLength += 1 + lockLine.Length;
                }

                foreach (string markerLine in markerLines)
                {
                    if (compactLength + 1 + markerLine.Length <= maxLength)
                    {
                        compactLines.Add(markerLine);
                        compactLength += 1 + markerLine.Length;
                    }
                }

                return string.Join("\n", compactLines);
            }

            // Without a fitting room-wait line, all kept parts are joined and hard-cut at the
            // limit, which may split a marker line.
            string limitedMarkerText = string.Join(
                "\n",
                new[] { lockLine, roomLoginWaitLine, markerText }.Where(part => part.Length > 0));
            return limitedMarkerText.Length <= maxLength
                ? limitedMarkerText
                : limitedMarkerText[..maxLength];
        }

        // Content gets whatever remains after reserved lines and markers. Example: limit 100, a
        // 12-character lock line reserves 13, and 20 characters of markers take 21, which leaves
        // 66 for content.
        string contentText = string.Join("\n", contentLines).TrimEnd();
        int contentMaxLength = maxLength
            - reservedLength
            - (markerText.Length == 0 ? 0 : markerText.Length + 1);
        if (contentText.Length > contentMaxLength)
        {
            contentText = contentText[..System.Math.Max(0, contentMaxLength)].TrimEnd();
        }

        // Output order is lock, room-wait, content, then markers, always separated by "\n", so the
        // newlines counted above match the joins.
        List<string> resultLines = [];
        if (lockLine.Length > 0)
        {
            resultLines.Add(lockLine);
        }

        if (roomLoginWaitLine.Length > 0)
        {
            resultLines.Add(roomLoginWaitLine);
        }

        if (contentText.Length > 0)
        {
            resultLines.Add(contentText);
        }

        if (markerText.Length > 0)
        {
            resultLines.Add(markerText);
        }

        return string.Join("\n", resultLines);
    }

    /// <summary>
    /// Lines that must equal one of these exactly, after trimming.
    /// </summary>
    private static readonly string[] ExactMarkerLines =
    [
        RemoteSettlement,
        SessionExpired,
        SessionMoved,
        ScreenOpen,
        ScreenClose,
        ScreenUnlock,
        MaintenanceOpen,
        SeatMaintenance,
        SeatPowerOff,
        SeatRestart,
        ClientProgramRestart,
        SeatMoveAllowed,
        SeatMoveConfirmed,
        SettlementCancelResume,
        ClientUsageEndedSettlement,
        ClientFreshLogin,
        RestrictedHoursReserved,
        RestrictedHoursReleaseRequest,
    ];

    /// <summary>
    /// Lines that count as markers when they start with one of these; LockPrefix is included, so
    /// lock lines are treated as markers.
    /// </summary>
    private static readonly string[] PrefixMarkerLines =
    [
        PcCheckMaintenancePrefix,
        ClientMacAddressPrefix,
        FinalSettlementOwnerPrefix,
        PostSettlementGenerationPrefix,
        ResumeOrderLookupStartPrefix,
        RestrictedHoursReleasedPrefix,
        LockPrefix,
    ];
}
