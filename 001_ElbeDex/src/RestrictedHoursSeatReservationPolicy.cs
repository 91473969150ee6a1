/*
 * Decides, seat by seat, whether an empty seat gets an automatic hold during a restricted-hours
 * window, and records the hold as owned marker lines inside GameUsageInfo. Evaluate sets or clears
 * the hold for one snapshot, and Preserve merges a refreshed snapshot with the previous one so
 * that owned lines survive refreshes. A release moves through all three markers: RequestRelease
 * swaps the reserved marker for a request line, Preserve turns an honored request into a
 * timestamped released line, and Evaluate then does not re-hold the seat while that timestamp is
 * within ReleaseGrace.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Restricted-hours default seat reservation. Line-owned info tokens in
/// GameUsageInfo carry the runtime reservation marker, a release request and
/// the release-grace timestamp without breaking the existing format.
/// </summary>
public static class RestrictedHoursSeatReservationPolicy
{
    private const string ReservedMarker = "__RESTRICTED_HOURS_RESERVED__";
    private const string ReleaseRequestMarker = "__RESTRICTED_HOURS_RELEASE_REQUEST__";
    private const string ReleasedPrefix = "__RESTRICTED_HOURS_RELEASED__|";
    /// <summary>
    /// This is the span after a released timestamp during which Evaluate leaves a seat without our
    /// reserved marker unheld. For a release at 12:00, 12:09 is inside the span and 12:10 is not.
    /// </summary>
    public static readonly TimeSpan ReleaseGrace = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan EvaluationInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A released timestamp slightly ahead of the clock still counts as grace. With a release
    /// stamped at 12:00, a clock reading of 11:59:30 gives an age of −30 s, which is inside; 11:58
    /// gives −2 min, which is outside.
    /// </summary>
    public static readonly TimeSpan ReleaseGraceFutureTolerance = TimeSpan.FromMinutes(1);

    public static bool IsEnabled(ClientOperationSettingsSnapshot? settings)
        => settings?.RestrictedHoursDefaultReservationEnabled == true;

    public static bool TryGetReservationWindow(
        ClientOperationSettingsSnapshot? settings,
        out string startTime,
        out string endTime)
    {
        startTime = string.Empty;
        endTime = string.Empty;
        if (settings is null) return false;
        ClientOperationSettingsSnapshot normalized = ClientOperationSettingsDefaults.Normalize(settings);
        // Custom mode uses the stored custom pair; otherwise the youth window applies.
        if (RestrictedHoursReservationTimeModes.Normalize(normalized.RestrictedHoursReservationTimeMode)
            == RestrictedHoursReservationTimeModes.Custom)
        {
            startTime = ClientAccessRestrictionSettings.NormalizeTime(
                normalized.RestrictedHoursReservationStartTime,
                RestrictedHoursReservationTimeModes.DefaultCustomStartTime);
            endTime = ClientAccessRestrictionSettings.NormalizeTime(
                normalized.RestrictedHoursReservationEndTime,
                RestrictedHoursReservationTimeModes.DefaultCustomEndTime);
            return true;
        }
        // In youth mode, a window exists only when the youth restriction itself is enabled. Every
        // false return leaves both outputs as empty strings.
        if (!normalized.YouthRestrictionEnabled) return false;
        startTime = normalized.YouthRestrictionStartTime;
        endTime = normalized.YouthRestrictionEndTime;
        return true;
    }

    public static bool HasReservationWindow(ClientOperationSettingsSnapshot? settings)
        => TryGetReservationWindow(settings, out string start, out string end)
            && !ClientEntryRestrictionAutoShutdownPolicy.IsAllDayWindow(start, end);

    /// <summary>
    /// True is passed as the enabled flag because TryGetReservationWindow has already gated on the
    /// settings. An all-day window never counts as restricted.
    /// </summary>
    public static bool IsRestrictedNow(ClientOperationSettingsSnapshot? settings, DateTime localNow)
        => TryGetReservationWindow(settings, out string start, out string end)
            && !ClientEntryRestrictionAutoShutdownPolicy.IsAllDayWindow(start, end)
            && ClientAccessRestrictionSettings.IsNowRestricted(true, start, end, localNow);

    /// <summary>Runtime seat machine-readable marker.</summary>
    public static bool HasAutoReservedMarker(string? gameUsageInfo)
        => HasLine(gameUsageInfo, ReservedMarker);

    public static bool IsAutoReserved(SeatLayoutSnapshot seat)
        => seat.IsReserved && HasAutoReservedMarker(seat.GameUsageInfo);

    public static bool HasOwnedMarker(SeatLayoutSnapshot seat)
        => Lines(seat.GameUsageInfo).Any(IsOwnedMarkerLine);

    public static bool TryGetReleasedAtUtc(string? gameUsageInfo, out DateTime releasedAtUtc)
    {
        releasedAtUtc = default;
        string? line = Lines(gameUsageInfo).FirstOrDefault(IsReleasedLine);
        return line is not null && TryParseReleasedAtUtc(line, out releasedAtUtc);
    }

    public static bool IsInReleaseGrace(string? gameUsageInfo, DateTime utcNow)
    {
        if (!TryGetReleasedAtUtc(gameUsageInfo, out DateTime releasedAtUtc)) return false;
        TimeSpan age = NormalizeUtc(utcNow) - releasedAtUtc;
        return age < ReleaseGrace && age > -ReleaseGraceFutureTolerance;
    }

    /// <summary>
    /// Occupancy means a member is actually seated. Seats with no member
    /// (or the "-" placeholder) are NOT occupied.
    /// </summary>
    public static bool IsOccupied(SeatLayoutSnapshot seat)
    {
        // The assigned member's id takes priority over the seat's own MemberId, and surrounding
        // whitespace is ignored, so "  " counts as empty.
        string memberId = (seat.AssignedMember?.MemberId ?? seat.MemberId ?? string.Empty).Trim();
        return memberId.Length > 0 && memberId != "-";
    }

    /// <summary>
    /// Team-room seats are not generic empty seats: a seat counts as a team-room
    /// seat only when a configured room's selector actually resolves to it via
    /// <see cref="TeamRoomAggregation.ResolveRoomSeatNumbers"/> against the live seats.
    /// </summary>
    public static HashSet<string> ResolveTeamRoomSeatTokens(
        IReadOnlyList<SeatLayoutSnapshot> seats,
        TeamRoomSettingsSnapshot settings)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!settings.Enabled) return tokens;

        List<TeamRoomLiveSeat> live = seats.Select(seat => new TeamRoomLiveSeat(
            SeatToken: TeamRoomAggregation.NormalizeSeatToken(seat.PcNumber),
            IsActive: false,
            TeamRoomGroupName: seat.TeamRoomGroupName ?? string.Empty)).ToList();

        // A single counter, starting at 101, is passed by reference through every room, so each
        // ResolveRoomSeatNumbers call receives the value the previous room left.
        int syntheticOrdinal = 101;
        foreach (TeamRoomSnapshot room in settings.Rooms ?? [])
        {
            foreach (string number in TeamRoomAggregation.ResolveRoomSeatNumbers(
                room,
                live,
                ref syntheticOrdinal,
                settings.Rooms))
            {
                string token = TeamRoomAggregation.NormalizeSeatToken(number);
                if (token.Length > 0) tokens.Add(token);
            }
        }
        return tokens;
    }

    /// <summary>
    /// Only the text changes and IsReserved is left as it is. Preserve honors the request when the
    /// previous snapshot held our hold and the incoming snapshot is no longer reserved. Repeated
    /// calls add the request line only once.
    /// </summary>
    public static string RequestRelease(string? gameUsageInfo)
        => AppendLine(
            RemoveLines(gameUsageInfo, line => line == ReservedMarker),
            ReleaseRequestMarker);

    public static SeatLayoutSnapshot Evaluate(
        SeatLayoutSnapshot seat,
        bool enabled,
        bool restrictedNow,
        bool isOccupied,
        bool isUnderMaintenance,
        DateTime utcNow,
        bool isTeamRoomSeat = false)
    {
        string info = seat.GameUsageInfo ?? string.Empty;
        bool hadRuntimeReservation = HasLine(info, ReservedMarker);
        bool hasRelease = Lines(info).Any(IsReleasedLine);
        bool hasReleaseRequest = HasLine(info, ReleaseRequestMarker);

        // Any of these conditions means the seat must not carry an automatic hold now. When the
        // seat has no owned line to strip, it is returned unchanged.
        if (isOccupied || !enabled || !restrictedNow || seat.IsHidden || isUnderMaintenance
            || isTeamRoomSeat)
        {
            if (!hadRuntimeReservation && !hasRelease && !hasReleaseRequest) return seat;
            return seat with
            {
                // A seat keeps its authoritative IsReserved so the web/PC-room
                // hold display never silently evaporates, also while someone is
                // seated; only our own auto-hold is cleared with its marker.
                GameUsageInfo = RemoveLines(info, IsOwnedMarkerLine),
                IsReserved = !hadRuntimeReservation && seat.IsReserved
            };
        }

        // A member-reserved seat is approved appointment inventory. Never clear
        // a user row here, including outside the restricted window.
        if (seat.IsReserved)
        {
            // This branch also covers a seat that already carries our hold. Its reserved marker
            // stays and only release and request lines are dropped, so evaluating the seat again
            // returns the same instance.
            if (!hasRelease && !hasReleaseRequest) return seat;
            return seat with
            {
                GameUsageInfo = RemoveLines(
                    info,
                    line => IsReleasedLine(line) || line == ReleaseRequestMarker)
            };
        }

        // A stale existing auto-hold remains a real hold for the whole grace.
        // When the provider has already removed our marker, however, grace is
        // an observation cooldown and must not keep the filled row hidden.
        if (!hadRuntimeReservation && IsInReleaseGrace(info, utcNow)) return seat;

        // This is reached for an unreserved seat outside grace, or for a seat whose reserved
        // marker remains without the flag. All owned lines are replaced by the single reserved
        // marker, so a stale released line or request line is dropped.
        return seat with
        {
            IsReserved = true,
            GameUsageInfo = AppendLine(
                RemoveLines(info, IsOwnedMarkerLine),
                ReservedMarker)
        };
    }

    /// <summary>
    /// Carries the runtime hold, release request and release marker of a
    /// previous seat snapshot over to a refreshed one.
    /// </summary>
    public static SeatLayoutSnapshot Preserve(
        SeatLayoutSnapshot previous,
        SeatLayoutSnapshot incoming,
        Func<DateTime> utcNowProvider)
    {
        ArgumentNullException.ThrowIfNull(utcNowProvider);

        string previousInfo = previous.GameUsageInfo ?? string.Empty;
        string incomingInfo = incoming.GameUsageInfo ?? string.Empty;
        // Owning the hold needs both the flag and the reserved marker in the previous snapshot.
        // Release requests are read from the incoming text only.
        bool ownsRuntimeHold = previous.IsReserved && HasLine(previousInfo, ReservedMarker);
        string? existingReleaseLine = Lines(previousInfo).FirstOrDefault(IsReleasedLine);
        bool releaseRequested = HasLine(incomingInfo, ReleaseRequestMarker);
        bool incomingOwnsMarker = Lines(incomingInfo).Any(IsOwnedMarkerLine);

        // When neither side has owned lines, incoming is taken as it is. The one exception is a
        // reserved-to-unreserved edge, which falls through so that a released line is stamped
        // below.
        if (!ownsRuntimeHold && existingReleaseLine is null && !incomingOwnsMarker)
        {
            if (!previous.IsReserved || incoming.IsReserved) return incoming;
        }

        // A member sitting down ends our hold at once and writes no released line, so no grace
        // follows.
        if (ownsRuntimeHold && IsOccupied(incoming))
        {
            return incoming with
            {
                IsReserved = false,
                GameUsageInfo = RemoveLines(incomingInfo, IsOwnedMarkerLine)
            };
        }

        // An honored request needs all three: the request line, an unreserved incoming seat and
        // our prior hold. The current time from utcNowProvider starts the grace.
        if (releaseRequested && !incoming.IsReserved && ownsRuntimeHold)
        {
            return incoming with
            {
                IsReserved = false,
                GameUsageInfo = AppendLine(
                    RemoveLines(incomingInfo, IsOwnedMarkerLine),
                    BuildReleasedLine(utcNowProvider()))
            };
        }

        // Otherwise our hold is kept: incoming ends up with exactly the reserved marker and the
        // flag set, so a request line that arrives while incoming is still reserved is discarded.
        if (ownsRuntimeHold)
        {
            SeatLayoutSnapshot held = WithOwnedMarkers(incoming, incomingInfo, ReservedMarker, null);
            return held.IsReserved ? held : held with { IsReserved = true };
        }

        // A reserved marker we did not own is not adopted: the flag reverts to the previous
        // snapshot's value and the marker is stripped. For example, a previously unreserved seat
        // with a released line stays unreserved and keeps that line.
        if (incoming.IsReserved && HasLine(incomingInfo, ReservedMarker))
        {
            SeatLayoutSnapshot replay = incoming.IsReserved != previous.IsReserved
                ? incoming with { IsReserved = previous.IsReserved }
                : incoming;

            return WithOwnedMarkers(
                replay,
                incomingInfo,
                reservedMarker: null,
                releasedLine: previous.IsReserved ? null : existingReleaseLine);
        }

        // No reserved marker follows, so Evaluate treats the seat as in grace for ReleaseGrace
        // from this stamp.
        if (previous.IsReserved && !incoming.IsReserved)
        {
            // The previous hold has ended: convert that release edge into the
            // released marker.
            return incoming with
            {
                GameUsageInfo = AppendLine(
                    RemoveLines(incomingInfo, IsOwnedMarkerLine),
                    BuildReleasedLine(utcNowProvider()))
            };
        }

        // As a fallback, an unreserved seat keeps the previous released line and a reserved seat
        // loses it. Any other owned line is dropped.
        return WithOwnedMarkers(
            incoming,
            incomingInfo,
            reservedMarker: null,
            releasedLine: incoming.IsReserved ? null : existingReleaseLine);
    }

    private static SeatLayoutSnapshot WithOwnedMarkers(
        SeatLayoutSnapshot incoming,
        string incomingInfo,
        string? reservedMarker,
        string? releasedLine)
    {
        var desired = new List<string>();
        if (reservedMarker is not null) desired.Add(reservedMarker);
        if (releasedLine is not null) desired.Add(releasedLine);

        List<string> present = Lines(incomingInfo)
            .Where(IsOwnedMarkerLine)
            .ToList();
        // The same instance is returned when the owned lines already match. A duplicated marker
        // makes the counts differ: two reserved lines against one desired line force a rebuild
        // with one.
        if (present.Count == desired.Count
            && desired.All(marker => present.Contains(marker, StringComparer.Ordinal)))
        {
            return incoming;
        }

        string info = RemoveLines(incomingInfo, IsOwnedMarkerLine);
        foreach (string marker in desired) info = AppendLine(info, marker);
        return incoming with { GameUsageInfo = info };
    }

    /// <summary>
    /// The round-trip "O" format on a UTC value ends the text in "Z", so the value parses back as
    /// UTC.
    /// </summary>
    private static string BuildReleasedLine(DateTime utcNow)
        => ReleasedPrefix + NormalizeUtc(utcNow).ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    private static bool TryParseReleasedAtUtc(string line, out DateTime releasedAtUtc)
    {
        releasedAtUtc = default;
        // RoundtripKind keeps the kind the text records. A time without a suffix comes back
        // unspecified and is then taken as UTC without any shift.
        if (!DateTime.TryParse(
            line[ReleasedPrefix.Length..].Trim(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out DateTime parsed))
        {
            return false;
        }

        releasedAtUtc = NormalizeUtc(parsed);
        return true;
    }

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    private static bool IsReleasedLine(string line)
        => line.StartsWith(ReleasedPrefix, StringComparison.Ordinal);

    private static bool IsOwnedMarkerLine(string line)
        => line == ReservedMarker || line == ReleaseRequestMarker || IsReleasedLine(line);

    /// <summary>
    /// CR and LF are split separately and empty entries are removed, so CRLF text yields no blank
    /// lines. Entries are trimmed, so marker matches ignore surrounding spaces.
    /// </summary>
    private static string[] Lines(string? value)
        => (value ?? string.Empty).Split(
            new[] { "\r", "\n" },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool HasLine(string? value, string marker)
        => Lines(value).Contains(marker, StringComparer.Ordinal);

    private static string RemoveLines(string? value, Func<string, bool> shouldRemove)
    {
        string current = value ?? string.Empty;
        // Text with nothing to remove is returned untouched. Otherwise the remaining lines are
        // trimmed, blank lines are dropped, and the rest are rejoined with Environment.NewLine.
        if (!Lines(current).Any(shouldRemove)) return current;

        return string.Join(
            Environment.NewLine,
            Lines(current).Where(line => !shouldRemove(line)));
    }

    private static string AppendLine(string? value, string marker)
    {
        // A marker that is already present is not added twice, and empty text gets the marker
        // alone with no leading newline.
        string current = (value ?? string.Empty).Trim();
        return HasLine(current, marker)
            ? current
            : current.Length == 0 ? marker : current + Environment.NewLine + marker;
    }
}
