/*
 * Decides which team rooms a queue entry can be placed in, and why not when it can't. Candidates
 * tags each room with a blocking reason from AssignmentReason, where an empty reason means
 * assignable. Recommend picks one room from the assignable ones. AutoPairs walks the active queue
 * in order and calls Recommend for each waiting on-site entry, handing out each room at most once.
 * FirstAhead finds an earlier waiting entry that could take the same room.
 */
namespace ElbeDex;

public static class TeamRoomWidgetPlanner
{
    public static IReadOnlyList<TeamRoomWidgetCandidate> Candidates(
        TeamRoomQueueEntrySnapshot entry,
        IEnumerable<TeamRoomSnapshot> rooms,
        IEnumerable<TeamRoomQueueEntrySnapshot> queue)
        => rooms.Select(room =>
        {
            var reason = AssignmentReason(entry, room);
            // An empty reason string is the only signal that the room is assignable, so every
            // blocking branch in AssignmentReason must return a non-empty reason.
            return new TeamRoomWidgetCandidate(room, reason.Length == 0, reason);
        }).ToList();

    public static TeamRoomSnapshot? Recommend(
        TeamRoomQueueEntrySnapshot entry,
        IEnumerable<TeamRoomSnapshot> rooms,
        IEnumerable<TeamRoomQueueEntrySnapshot> queue)
        => Candidates(entry, rooms, queue)
            .Where(candidate => candidate.CanAssign)
            .Select(candidate => candidate.Room)
            .OrderBy(room => room.Capacity)
            .ThenBy(room => room.CleanupRequired)
            .ThenBy(room => room.SortOrder)
            .ThenBy(room => room.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(room => room.RoomId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    public static IReadOnlyList<TeamRoomWidgetAutoPair> AutoPairs(
        IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        IEnumerable<TeamRoomSnapshot> rooms,
        IEnumerable<string>? skipEntryIds = null)
    {
        var ordered = TeamRoomAggregation.OrderActive(queue);
        // Rooms needing cleanup are never auto-paired, even though Recommend alone would still
        // rank them last.
        var cleanRooms = rooms.Where(room => !room.CleanupRequired).ToList();
        // Entry ids are compared case-insensitively here and in the taken and paired sets, matching
        // the comparisons in FirstAhead.
        var skip = new HashSet<string>(skipEntryIds ?? [], StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pairs = new List<TeamRoomWidgetAutoPair>();
        foreach (var candidate in ordered)
        {
            if (candidate.Status != "waiting"
                || !DranedorTeamRoomRules.IsOnsite(candidate)
                || skip.Contains(candidate.EntryId)
                || paired.Contains(candidate.EntryId))
            {
                continue;
            }

            // Rooms already given to earlier entries in this pass are excluded, so queue order
            // decides who gets the better room.
            var free = cleanRooms.Where(room => !taken.Contains(room.RoomId));
            var room = Recommend(candidate, free, ordered);
            if (room is null)
            {
                continue;
            }

            taken.Add(room.RoomId);
            paired.Add(candidate.EntryId);
            pairs.Add(new TeamRoomWidgetAutoPair(candidate, room));
        }

        return pairs;
    }

    public static TeamRoomQueueEntrySnapshot? FirstAhead(
        TeamRoomQueueEntrySnapshot entry,
        TeamRoomSnapshot room,
        IEnumerable<TeamRoomQueueEntrySnapshot> queue)
    {
        if (entry.Status != "waiting")
        {
            return null;
        }

        // Any queue copy with the same id is replaced by the given entry, so its current state
        // decides its position in the order.
        var ordered = TeamRoomAggregation.OrderActive(queue
            .Where(other => !string.Equals(other.EntryId, entry.EntryId, StringComparison.OrdinalIgnoreCase))
            .Append(entry));
        foreach (var candidate in ordered)
        {
            if (string.Equals(candidate.EntryId, entry.EntryId, StringComparison.OrdinalIgnoreCase))
            {
                // Only entries ordered before this one count. Null here means nobody ahead is both
                // waiting and on site and able to fit this room.
                break;
            }

            if (candidate.Status == "waiting"
                && DranedorTeamRoomRules.IsOnsite(candidate)
                && DranedorTeamRoomRules.CanFit(candidate, room))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order: room state first, then entry presence, then fit. The first
    /// failing check names the reason.
    /// </summary>
    private static string AssignmentReason(TeamRoomQueueEntrySnapshot entry, TeamRoomSnapshot room)
    {
        if (!room.IsActive) return "stopped";
        // A null seat list passes this check. Only an explicitly empty list blocks the room.
        if (room.SeatNumbers is { Count: 0 }) return "no-seats";
        if (room.IsUsing) return "using";
        if (room.HasCalledEntry) return "called";
        if (!DranedorTeamRoomRules.IsVacant(room)) return "using";
        if (!DranedorTeamRoomRules.IsOnsite(entry)) return "not-onsite";
        if (DranedorTeamRoomRules.CanFit(entry, room)) return string.Empty;
        if (!DranedorTeamRoomRules.IsAny(entry) && !DranedorTeamRoomRules.Matches(entry, room)) return TeamRoomPoolIds.IsPoolTarget(entry.RoomId) ? "capacity" : "not-target";
        // Equal counts also land on too-few. A party of 5 against capacity 4 gives too-many, and 2
        // against 4 gives too-few.
        return entry.PartySize > room.Capacity ? "too-many" : "too-few";
    }
}
