/*
 * Resolves which team room a seat belongs to, then applies two login checks against that room:
 * paid-queue login without balance, and the room lock. Both checks return false while
 * settings.Enabled is off.
 */
namespace ElbeDex;

public static class TeamRoomLoginPolicy
{
    public static TeamRoomSnapshot? FindRoom(TeamRoomSettingsSnapshot settings,
        string seatToken,
        string seatGroupName)
    {
        var rooms = settings.Rooms ?? [];
        var group = (seatGroupName ?? "").Trim();
        // Seat-number matches win over the group-name fallback; a room with null SeatNumbers gives
        // null here, which the == true check treats as no match.
        var room = rooms.FirstOrDefault(r => r.SeatNumbers?.Any(n =>
            TeamRoomAggregation.NormalizeSeatToken(n).Equals(seatToken, StringComparison.OrdinalIgnoreCase)) == true);
        if (room != null)
        {
            return room;
        }
        // The name fallback only considers rooms that UsesLegacySeatGroup accepts; a blank group
        // name skips it.
        if (group.Length > 0)
        {
            return rooms.FirstOrDefault(r =>
                TeamRoomAggregation.UsesLegacySeatGroup(r)
                && group.Equals((r.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    public static bool CanLoginWithoutBalance(TeamRoomSettingsSnapshot settings,
        TeamRoomSnapshot room,
        IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        string owner,
        bool roomOpen)
    {
        if (!settings.Enabled || room is not { IsActive: true } || string.IsNullOrWhiteSpace(owner))
        {
            return false;
        }
        // Needs a called, paid entry for this room. Members (a non-blank id not starting with
        // WALKIN-) must match the owner or a companion owner; walk-in or blank ids defer to
        // roomOpen.
        return queue.Any(e =>
            e.RoomId == room.RoomId
            && e.Status == "called"
            && e.Payment?.State == "paid"
            && (!string.IsNullOrWhiteSpace(e.MemberId)
                && !e.MemberId.StartsWith("WALKIN-", StringComparison.OrdinalIgnoreCase)
                    ? e.MemberId.Equals(owner, StringComparison.OrdinalIgnoreCase)
                        || (e.CompanionOwners?.Values.Contains(owner, StringComparer.OrdinalIgnoreCase) ?? false)
                    : roomOpen));
    }

    public static bool IsLocked(TeamRoomSettingsSnapshot settings,
        TeamRoomSnapshot? room,
        bool seatOpen,
        bool assigned,
        bool continuingSession,
        bool approvedMove)
    {
        // Locks only when every lock setting is on and the room is active; any one exemption flag
        // unlocks.
        return settings.Enabled
               && settings.EnforceRoomLock
               && settings.LockByDefault
               && room is { IsActive: true }
               && !seatOpen
               && !assigned
               && !continuingSession
               && !approvedMove;
    }
}
