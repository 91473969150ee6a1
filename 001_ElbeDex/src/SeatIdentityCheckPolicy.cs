using System.Globalization;

namespace ElbeDex;

public sealed record SeatIdentityCheckSnapshot(
    string SessionKey,
    string PcNumber,
    string CheckedAtUtc,
    string StaffName = "",
    // Runtime-only personal-data flags. Older flat snapshots default to false,
    // and server saves always clear these fields to avoid storing member IDs.
    bool Exempt = false,
    string MemberId = "",
    bool ParentAccompanied = false,
    bool IdentityChecked = true);

public sealed record SeatIdentityCheckDocument(
    List<SeatIdentityCheckSnapshot>? Checks = null);

public sealed record SeatIdentityCheckRequest(
    string PcNumber,
    string ExpectedMemberId,
    bool Checked,
    string StaffName = "",
    string ExpectedEntryTime = "",
    bool? ParentAccompanied = null);

// Read-only checked/parent-accompanied state for the currently open seat
// session.
public sealed record SeatIdentityCheckStatusSnapshot(
    bool Checked,
    bool ParentAccompanied = false);

// Seat identity checking.
//
// Each check result is stored with the open session's key
// ("<owner type>:<owner id>|<entry timestamp>"), so a seat reopened by someone
// else never inherits another visitor's record.
public static class SeatIdentityCheckPolicy
{
    /// <summary>
    /// Upper bound on stored records after Normalize, counted per session.
    /// </summary>
    public const int MaxRecords = 2000;
    public const int MaxStaffNameLength = 40;
    public const int MaxPcNumberLength = 40;

    public const string ConflictError = "seat-identity-check-session-changed";
    public const string NoSessionError = "seat-identity-check-no-session";

    /// <summary>
    /// Same 20 minutes as WarningLeadTime, kept as an int for callers that need minutes.
    /// </summary>
    public const int WarningLeadMinutes = 20;

    // Records older than this are dropped when the store is normalized.
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(36);

    // Lead time passed to the restriction-window check when deciding whether
    // the warning fires.
    public static readonly TimeSpan WarningLeadTime = TimeSpan.FromMinutes(WarningLeadMinutes);

    // Identity checks run only when the operation settings switch them on.
    public static bool IsEnabled(ClientOperationSettingsSnapshot? settings)
    {
        return settings != null && settings.IdentityCheckEnabled == true;
    }

    // Session identity: the owner plus the session-opening timestamp.
    public static string CreateSessionKey(string? ownerType, string? ownerId, string? entryTime)
    {
        // Null parts become empty, so a seat without an owner still yields a key such as ":|",
        // which is not blank.
        return $"{(ownerType ?? string.Empty).Trim()}:{(ownerId ?? string.Empty).Trim()}" +
               $"|{(entryTime ?? string.Empty).Trim()}";
    }

    public static bool SameSession(string? left, string? right)
    {
        // A blank key never matches anything, including another blank key, so a missing session
        // cannot look like the same one.
        return !string.IsNullOrWhiteSpace(left) &&
               string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    // Recover the entry timestamp embedded in a stored session key and
    // compare it with the timestamp of the live seat.
    public static bool MatchesEntryTime(string? sessionKey, string? seatEntryTime)
    {
        string seatEntry = (seatEntryTime ?? string.Empty).Trim();

        // No known entry time for the seat: skip the timestamp comparison.
        if (seatEntry.Length == 0 || seatEntry == "-")
            return true;

        string key = sessionKey ?? string.Empty;
        // LastIndexOf keeps the split on the final '|', so a '|' inside the owner id cannot move
        // the stored entry time.
        int entrySeparator = key.LastIndexOf('|');
        string storedEntry = entrySeparator < 0
            ? string.Empty
            : key[(entrySeparator + 1)..].Trim();
        // A key with no separator or an empty entry part never matches once the seat has a known
        // entry time.
        if (storedEntry.Length == 0)
            return false;

        // A literal non-empty value is already the strongest possible match.
        // Invalid values therefore fail closed instead of throwing.
        if (string.Equals(storedEntry, seatEntry, StringComparison.Ordinal))
            return true;

        // Fallback for equivalent timestamp formats.
        return DateTime.TryParse(
                   storedEntry,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out DateTime storedUtc) &&
               DateTime.TryParse(
                   seatEntry,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out DateTime seatUtc) &&
               storedUtc == seatUtc;
    }

    // Should the identity-card warning fire for this seat? Checks must be
    // enabled, the seat must hold a session, and it must not be checked yet.
    public static bool IsWarningRequired(
        ClientOperationSettingsSnapshot? settings,
        bool hasSession,
        bool isGuest,
        bool isChecked,
        DateTime localNow,
        // Exempt members never trigger the warning.
        bool isExempt = false)
    {
        if (!IsEnabled(settings) || !hasSession || isChecked || isExempt)
            return false;

        // IsEnabled is checked on the raw settings first; the window times are then taken from the
        // normalized copy.
        var resolved = ClientOperationSettingsDefaults.Normalize(settings);

        // The warning fires within the youth restriction window, or for guests
        // within the guest restriction window, each with the warning lead time.
        bool isYouthTime = ClientAccessRestrictionSettings.IsWithinRestrictionWindow(
            resolved.YouthRestrictionEnabled,
            resolved.YouthRestrictionStartTime,
            resolved.YouthRestrictionEndTime,
            WarningLeadTime,
            localNow);
        // Guest hours only matter for guests; the youth window applies to every unchecked session.
        bool isGuestRateHour = isGuest &&
            ClientAccessRestrictionSettings.IsWithinRestrictionWindow(
                resolved.GuestRestrictionEnabled,
                resolved.GuestRestrictionStartTime,
                resolved.GuestRestrictionEndTime,
                WarningLeadTime,
                localNow);

        return isYouthTime || isGuestRateHour;
    }

    // Store-level sanitisation: drop entries without a session key, with an
    // unreadable check time or older than MaxAge, and keep only the newest
    // record per session.  pcNumber/staffName are free text from clients.
    public static List<SeatIdentityCheckSnapshot> Normalize(
        IEnumerable<SeatIdentityCheckSnapshot> checks,
        DateTime utcNow)
    {
        // Keys differing only in case count as one session, matching SameSession's
        // case-insensitive comparison.
        var newestBySession = new Dictionary<string, (SeatIdentityCheckSnapshot Snapshot, DateTime CheckedAt)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var snapshot in checks ?? Array.Empty<SeatIdentityCheckSnapshot>())
        {
            // CheckedAtUtc without an offset is read as UTC, and any offset is converted to UTC,
            // so ages compare against utcNow.
            if (snapshot == null ||
                string.IsNullOrWhiteSpace(snapshot.SessionKey) ||
                !DateTime.TryParse(
                    snapshot.CheckedAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var checkedAt))
            {
                continue;
            }

            // A check time in the future gives a negative difference and is kept; only records
            // more than 36 hours old are dropped.
            if (utcNow - checkedAt > MaxAge)
                continue;

            var normalized = snapshot with
            {
                SessionKey = snapshot.SessionKey.Trim(),
                PcNumber = Truncate(snapshot.PcNumber, MaxPcNumberLength),
                StaffName = Truncate(snapshot.StaffName, MaxStaffNameLength),
                // A submitted row must not carry member disclosure even if an
                // older client or replay sent those fields.
                Exempt = false,
                MemberId = string.Empty
            };

            // Using <= lets a later record with an equal check time replace the earlier one, so
            // among ties the last in input order wins.
            if (!newestBySession.TryGetValue(normalized.SessionKey, out var existing) ||
                existing.CheckedAt <= checkedAt)
            {
                newestBySession[normalized.SessionKey] = (normalized, checkedAt);
            }
        }

        // The cap is applied after deduplication and keeps the 2000 newest sessions; older ones
        // are dropped even when still inside MaxAge.
        return newestBySession.Values
            .OrderByDescending(entry => entry.CheckedAt)
            .Take(MaxRecords)
            .Select(entry => entry.Snapshot)
            .ToList();
    }

    private static string Truncate(string? value, int maxLength)
    {
        var safe = (value ?? string.Empty).Trim();
        // Trimming happens before the length cut, so surrounding spaces never count toward the
        // limit.
        return safe.Length <= maxLength ? safe : safe[..maxLength];
    }
}

// A seat layout save that conflicts with the current seat session; Guard
// carries the accompanying guard text.
public sealed class SeatLayoutSaveConflictException : InvalidOperationException
{
    public SeatLayoutSaveConflictException(string message, string guard)
        : base(message)
    {
        Guard = guard ?? string.Empty;
    }

    public string Guard { get; }
}
