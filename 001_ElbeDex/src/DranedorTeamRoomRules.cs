/*
 * Pure, stateless rules that decide which queue entries compete with each other, where an entry
 * ranks, which rooms it may take, and how rooms are labelled for staff and customers. An entry
 * targets a named room, a capacity pool, or any room, and SharesQueue, Matches and CanFit encode
 * those three cases. WaitingFor, Rank, Ahead and FirstFor build on them over the order returned by
 * TeamRoomAggregation.OrderActive. Passing the room list makes any-room comparisons check actual
 * rooms instead of estimating by capacity.
 */
namespace ElbeDex;

public sealed record TeamRoomEnterPreview(
    int TotalMinutes, IReadOnlyList<DranedorTeamEnterSeat> Split);

public sealed record TeamRoomGrantRecoveryTarget(
    string Owner, string OriginalSeatNo, string CurrentSeatNo,
    int Minutes, bool Granted, bool CanRecover);

public sealed record TeamRoomGrantRecoveryPreview(
    string IntentId, string TicketNo, string State, string Revision,
    bool CanRecover, IReadOnlyList<TeamRoomGrantRecoveryTarget> Targets);

public sealed record TeamRoomGrantRecoveryCommand(string Revision);

public static class DranedorTeamRoomRules
{
    /// <summary>
    /// An explicit target capacity wins; otherwise the pool id is resolved with the party size
    /// floored at 4 as the second argument, so a party of 2 passes 4 and a party of 6 passes 6.
    /// </summary>
    private static int CapacityOf(TeamRoomQueueEntrySnapshot entry) =>
        entry.TargetCapacity > 0
            ? entry.TargetCapacity
            : TeamRoomPoolIds.ResolvePoolCapacity(entry.RoomId,
                Math.Max(4, entry.PartySize));

    public static bool IsAny(TeamRoomQueueEntrySnapshot entry) =>
        TeamRoomPoolIds.IsAnyTarget(entry.RoomId);

    public static bool SharesQueue(
        TeamRoomQueueEntrySnapshot first, TeamRoomQueueEntrySnapshot second,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null)
    {
        if (IsAny(first) || IsAny(second))
        {
            // With rooms given, the two entries share a queue only if some room the first entry
            // targets fits both parties.
            if (rooms is not null)
                return TargetRooms(first, rooms)
                    .Any(room => CanFit(first, room) && CanFit(second, room));
            // Without rooms, two any-room entries always share a queue, and an any-room entry
            // shares with a targeted one when its party is no larger than that entry's capacity.
            if (IsAny(first) && IsAny(second)) return true;
            var anyEntry = IsAny(first) ? first : second;
            var named = IsAny(first) ? second : first;
            return anyEntry.PartySize <= CapacityOf(named);
        }
        if (string.Equals(first.RoomId, second.RoomId, StringComparison.OrdinalIgnoreCase))
            return true;
        // Different room ids still share a queue when capacities are equal and at least one side
        // is a pool target, so a pool entry competes with entries naming a room of that size.
        return CapacityOf(first) == CapacityOf(second) &&
               (TeamRoomPoolIds.IsPoolTarget(first.RoomId)
                   || TeamRoomPoolIds.IsPoolTarget(second.RoomId));
    }

    /// <summary>입장을 기다리는 대기열. 배정된 손님은 뺀다.</summary>
    public static List<TeamRoomQueueEntrySnapshot> WaitingFor(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null) =>
        TeamRoomAggregation.OrderActive(queue)
            .Where(e => e.Status == "waiting" && SharesQueue(entry, e, rooms))
            .ToList();

    public static int Rank(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null)
    {
        // A called entry counts as first in line, and statuses other than called or waiting have
        // no rank.
        if (entry.Status == "called") return 1;
        if (entry.Status != "waiting") return 0;
        var waiting = WaitingFor(entry, queue, rooms);
        // If the entry is missing from its own waiting list, for example an any-room entry that no
        // listed room fits, FindIndex gives -1 and the rank becomes 0.
        return waiting.FindIndex(e => e.EntryId.Equals(
            entry.EntryId, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    /// <summary>
    /// The status is checked again because Rank also returns 1 for called entries.
    /// </summary>
    public static bool IsWaitingHead(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null) =>
        entry.Status == "waiting" && Rank(entry, queue, rooms) == 1;

    private static bool FitsParty(TeamRoomQueueEntrySnapshot entry, TeamRoomSnapshot room)
    {
        // An unset minimum falls back to a default derived from capacity, and the party size must
        // lie between the minimum and the capacity, inclusive.
        var minUsers = room.MinUsers > 0
            ? room.MinUsers
            : TeamRoomDefaults.ResolveDefaultMinUsers(room.Capacity);
        return entry.PartySize >= minUsers && entry.PartySize <= room.Capacity;
    }

    /// <summary>입장 라벨 대상인지.</summary>
    public static bool Matches(TeamRoomQueueEntrySnapshot entry, TeamRoomSnapshot room) =>
        IsAny(entry)
            ? FitsParty(entry, room)
            : TeamRoomPoolIds.IsPoolTarget(entry.RoomId)
                ? CapacityOf(entry) == room.Capacity
                : string.Equals(entry.RoomId, room.RoomId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches checks pool and named targets by capacity or id alone, so CanFit adds the party-size
    /// bounds.
    /// </summary>
    public static bool CanFit(TeamRoomQueueEntrySnapshot entry, TeamRoomSnapshot room) =>
        Matches(entry, room) && FitsParty(entry, room);

    /// <summary>
    /// A null seat list passes this filter because null?.Count != 0 is true; only an empty list
    /// excludes the room.
    /// </summary>
    public static IEnumerable<TeamRoomSnapshot> TargetRooms(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomSnapshot> rooms) =>
        rooms.Where(room => room.IsActive && room.SeatNumbers?.Count != 0 && Matches(entry, room));

    public static int HourlyRate(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomSnapshot> rooms) =>
        TargetRooms(entry, rooms).Select(room => room.HourlyAmount).DefaultIfEmpty().Max();

    public static int DepositAmount(
            TeamRoomSettingsSnapshot settings, TeamRoomQueueEntrySnapshot entry,
            IEnumerable<TeamRoomSnapshot> rooms) =>
        IsAny(entry)
            ? TargetRooms(entry, rooms).Select(room => TeamRoomDefaults.DepositAmount(
                settings, room.Capacity)).DefaultIfEmpty(5000).Max()
            : TeamRoomDefaults.DepositAmount(settings, CapacityOf(entry));

    public static bool CompetesForCapacity(
            TeamRoomQueueEntrySnapshot entry, int capacity,
            IEnumerable<TeamRoomSnapshot> rooms) =>
        IsAny(entry)
            ? rooms.Any(room => room.IsActive && room.Capacity == capacity
                && CanFit(entry, room))
            : CapacityOf(entry) == capacity;

    /// <summary>
    /// Walk-in entries are onsite at once, while remote ones count only after an arrival time is
    /// recorded.
    /// </summary>
    public static bool IsOnsite(TeamRoomQueueEntrySnapshot entry) =>
        !entry.IsRemote || !string.IsNullOrEmpty(entry.ArrivedAtUtc);

    public static TeamRoomQueueEntrySnapshot? FirstFor(
            TeamRoomSnapshot room, IEnumerable<TeamRoomQueueEntrySnapshot> queue) =>
        TeamRoomAggregation.OrderActive(queue).FirstOrDefault(e =>
            e.Status == "waiting" && IsOnsite(e) && CanFit(e, room));

    public static string LogLabel(string action) => action switch
    {
        "force-unlock" => "열기",
        "force-lock" => "잠그기",
        "cycle-seat" => "좌석 전환",
        "cleanup-done" => "청소 완료",
        "adjust-min-users" => "최소 인원 변경",
        "extend-grace" => "유예 연장",
        "resend-tts" or "resend-notice" => "안내 다시 보내기",
        "clear-assignment" => "입장 예정 해제",
        "call" => "호출",
        "extend-wait" => "입장 대기시간 +1분",
        "arrive" => "도착 확인",
        "enter" => "입장",
        "cancel" => "대기 취소",
        _ => action
    };

    /// <summary>
    /// Clamped so that a rank of 0 and a rank of 1 both give 0 entries ahead.
    /// </summary>
    public static int Ahead(
        TeamRoomQueueEntrySnapshot entry, IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null) =>
        Math.Max(0, Rank(entry, queue, rooms) - 1);

    public static string StaffKey(TeamRoomSnapshot room)
    {
        // The checks run in priority order; for example, a room with users and a login_wait seat
        // that has a member reports "gather", not "using".
        if (!room.IsActive) return "off";
        if (!string.IsNullOrEmpty(room.UnderMinStartedAtUtc))
            return "under";
        if ((room.Seats ?? []).Any(s => s.State == "login_wait"
                && s.MemberId.Length > 0)) return "gather";
        if (room.CurrentUsers > 0) return "using";
        if ((room.Seats ?? []).Any(s => s.State == "login_wait"))
            return "open";
        return room.HasCalledEntry ? "called" : "locked";
    }

    public static bool IsVacant(TeamRoomSnapshot room) =>
        room.IsActive
        && room.SeatNumbers?.Count != 0
        && !room.IsUsing
        && !room.HasCalledEntry
        && room.LoginReadyUsers == 0
        && string.IsNullOrWhiteSpace(room.AssignedEntryId);

    // 고객 대기화면용 방 상태 판정.

    public static string CustomerState(TeamRoomSnapshot room)
    {
        if (!room.IsActive) return "off";
        // With no users, a pending call shows as "calling", and a room that is not vacant, such as
        // one with login-ready users or an assigned entry, shows as "using".
        if (room.CurrentUsers <= 0)
            return room.HasCalledEntry
                ? "calling" : IsVacant(room)
                    ? "free" : "using";
        return "using";
    }
}
