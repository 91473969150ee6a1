/*
 * Holds in-memory team-room state in dictionaries and sets that compare keys case-insensitively.
 * Most collections are keyed by room id. Expired-seat reentries and unlocked seats instead use
 * keys that start with the room id and a colon. ClearRoom drops one room's entries across these
 * collections, and ClearUnderMinGrace resets only the under-minimum grace tracking for all rooms.
 * SetUnlockDeadline stores or removes a room's capped unlock deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// Immutable seat snapshot: every field except SeatToken and IsActive defaults to empty or zero,
/// and the time fields are held as strings rather than DateTime values.
/// </summary>
public sealed record TeamRoomLiveSeat(
    string SeatToken,
    bool IsActive,
    string OwnerId = "",
    string MemberName = "",
    int RemainingSeconds = 0,
    string TeamRoomGroupName = "",
    bool IsRoomLoginWaiting = false,
    string WaitingMemberName = "",
    int WaitingUserCount = 0,
    int MinimumUserCount = 0,
    string WaitRequestedAtUtc = "",
    string CallEntryId = "",
    string CallDeadlineAtUtc = "",
    string SessionStartedAt = "");

public sealed record TeamRoomAssignment(
    string EntryId,
    string CustomerName,
    int PartySize,
    DateTime AssignedAtUtc);

public sealed class TeamRoomRuntimeState
{
    public Dictionary<string, DateTime> UnderMinStartedAtUtc { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ExtraGraceSeconds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> UnderMinOwnerKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> RoomSeatBindings { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> UnlockedSeatKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TeamRoomAssignment> AssignmentsByRoom { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TeamRoomExpiredSeatReentry> ExpiredSeatReentries { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> LastHeldAtUtc { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> UnderMinNoticeSentFor { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> UnlockDeadlineAtUtc { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> UsingSinceUtc { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> CleanupRequiredAtUtc { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void ClearExpiredSeatReentries(string roomId)
    {
        // Keys are copied with ToArray before removal, since removing entries while enumerating
        // Keys would throw. The trailing colon keeps room "A1" from matching keys such as "A10:1".
        foreach (var key in ExpiredSeatReentries.Keys
            .Where(key => key.StartsWith(roomId + ":", StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            ExpiredSeatReentries.Remove(key);
        }
    }

    /// <summary>
    /// Empties these four collections for every room at once, while seat bindings, assignments and
    /// unlock state stay in place.
    /// </summary>
    public void ClearUnderMinGrace()
    {
        UnderMinStartedAtUtc.Clear();
        ExtraGraceSeconds.Clear();
        UnderMinOwnerKeys.Clear();
        UnderMinNoticeSentFor.Clear();
    }

    /// <summary>
    /// UsingSinceUtc and CleanupRequiredAtUtc are not touched by this method.
    /// </summary>
    public void ClearRoom(string roomId)
    {
        ClearExpiredSeatReentries(roomId);
        UnderMinStartedAtUtc.Remove(roomId);
        ExtraGraceSeconds.Remove(roomId);
        UnderMinOwnerKeys.Remove(roomId);
        RoomSeatBindings.Remove(roomId);
        UnderMinNoticeSentFor.Remove(roomId);
        AssignmentsByRoom.Remove(roomId);
        LastHeldAtUtc.Remove(roomId);
        UnlockDeadlineAtUtc.Remove(roomId);
        UnlockedSeatKeys.RemoveWhere(key => key.StartsWith(roomId + ":", StringComparison.OrdinalIgnoreCase));
    }

    public void SetUnlockDeadline(string roomId, int minutes, DateTime utcNow)
    {
        // Zero or negative minutes removes any existing deadline. Otherwise the minutes are capped
        // at TeamRoomDefaults.MaxUnlockExpireMinutes, so a request above the cap yields utcNow
        // plus the cap.
        if (minutes > 0)
            UnlockDeadlineAtUtc[roomId] = utcNow.AddMinutes(Math.Min(minutes, TeamRoomDefaults.MaxUnlockExpireMinutes));
        else
            UnlockDeadlineAtUtc.Remove(roomId);
    }
}
