
/*
 * Marks a seat as under maintenance for one check run by adding two marker lines to its
 * GameUsageInfo text: a shared maintenance line and an owner line holding the run id and whether
 * maintenance was already set by hand. Reserve adds both markers and shows the seat as Cleaning
 * with "수리중". Release removes the owner line, and for automatic reservations also removes the
 * maintenance line and restores the display fields. Preserve merges a fresh snapshot with the
 * previous one, so an active owner line survives and a stale one is dropped.
 */
namespace ElbeDex;

/// <summary>
/// 점검 중인 좌석만 기존 Status=Cleaning 좌석상태로 표시합니다.
/// </summary>
public static class PcCheckSeatMaintenance
{
    private const string Prefix = "__PC_CHECK_MAINTENANCE__|";
    private const string Maintenance = "__SEAT_MAINTENANCE__";

    /// <summary>
    /// Splits on CR or LF, trims each line and drops blank lines, so mixed line endings or stray
    /// spaces don't break marker matching; null gives an empty array.
    /// </summary>
    private static string[] Lines(string? value)
        => (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string? Owner(SeatLayoutSnapshot seat)
        => Lines(seat.GameUsageInfo).FirstOrDefault(s => s.StartsWith(Prefix, StringComparison.Ordinal));

    private static string WithoutOwner(string? value)
        => string.Join(Environment.NewLine, Lines(value).Where(s => !s.StartsWith(Prefix, StringComparison.Ordinal)));

    private static string WithoutMaintenance(string? value)
        => string.Join(Environment.NewLine, Lines(value).Where(s => s != Maintenance));

    /// <summary>
    /// Leaves the value unchanged if the marker is already a line, for example "A" plus "M" gives
    /// "A", newline, "M", and null plus "M" gives "M".
    /// </summary>
    private static string Append(string? value, string marker)
        => Lines(value).Contains(marker) ? value ?? "" : string.IsNullOrEmpty(value) ? marker : value + Environment.NewLine + marker;

    public static bool IsReserved(SeatLayoutSnapshot seat) => Owner(seat) is not null;

    public static bool IsOwnedBy(SeatLayoutSnapshot seat, string runId)
        => Owner(seat)?.StartsWith(Prefix + runId + "|", StringComparison.Ordinal) == true;

    public static SeatLayoutSnapshot Reserve(SeatLayoutSnapshot seat, string runId)
    {
        if (!PcCheckPolicy.ValidId(runId))
            throw new ArgumentException("점검 번호가 올바르지 않습니다.");
        if (seat.AssignedMember is not null)
            throw new InvalidOperationException("사용 중인 좌석은 유지보수로 전환할 수 없습니다.");
        if (IsOwnedBy(seat, runId))
            return seat;
        if (IsReserved(seat))
            throw new InvalidOperationException("다른 점검이 유지보수를 사용 중입니다.");
        // Stores "manual" when the maintenance marker was already there before this run, so
        // Release later keeps it.
        var hadManual = Lines(seat.GameUsageInfo).Contains(Maintenance);
        return seat with
        {
            GameUsageInfo = Append(Append(seat.GameUsageInfo, Maintenance), Prefix + runId + "|" + (hadManual ? "manual" : "auto")),
            Status = "Cleaning",
            RemainingTime = "수리중",
            CurrentGame = "수리중"
        };
    }

    public static SeatLayoutSnapshot Release(SeatLayoutSnapshot seat, string runId)
    {
        if (!IsOwnedBy(seat, runId)) return seat; // 이미 해제되었거나 다른 run이면 건드리지 않음.
        // Owner is non-null here because IsOwnedBy already matched it.
        var manual = Owner(seat)!.EndsWith("|manual", StringComparison.Ordinal);
        var released = seat with { GameUsageInfo = WithoutOwner(seat.GameUsageInfo) };
        if (manual) return released;
        // An automatic reservation also takes away the maintenance marker it added.
        released = released with { GameUsageInfo = WithoutMaintenance(released.GameUsageInfo) };
        // An occupied seat keeps its current display fields.
        if (seat.AssignedMember is not null) return released;
        var connected = seat.IsClientConnected || seat.Status == "Online";
        return released with
        {
            Status = seat.Status == "Cleaning" ? (connected ? "Online" : "Offline") : seat.Status,
            RemainingTime = seat.RemainingTime == "수리중" ? (connected ? "로그인 대기" : "오프라인") : seat.RemainingTime,
            CurrentGame = seat.CurrentGame == "수리중" ? "대기" : seat.CurrentGame
        };
    }

    public static SeatLayoutSnapshot Preserve(SeatLayoutSnapshot previous, SeatLayoutSnapshot incoming)
    {
        var owner = Owner(previous);
        if (owner is not null) // callback 순서가 바뀌면 active run 정보까지 잃지 않습니다.
        {
            // Copies the previous owner line onto the incoming snapshot and replaces any owner
            // line it carries.
            var preservedOwner = incoming with { GameUsageInfo = Append(Append(WithoutOwner(incoming.GameUsageInfo), Maintenance), owner) };
            return incoming.AssignedMember is null
                ? preservedOwner with { Status = "Cleaning", RemainingTime = "수리중", CurrentGame = "수리중" }
                : preservedOwner;
        }
        if (!IsReserved(incoming)) return incoming;
        // The previous snapshot has no owner but the incoming one does, so the owner line is
        // dropped. The maintenance marker stays only if the previous snapshot had it, and
        // maintenance display values fall back to the previous ones.
        var manual = Lines(previous.GameUsageInfo).Contains(Maintenance);
        return incoming with
        {
            GameUsageInfo = manual ? Append(WithoutOwner(incoming.GameUsageInfo), Maintenance)
                                   : WithoutMaintenance(WithoutOwner(incoming.GameUsageInfo)),
            Status = incoming.Status == "Cleaning" ? previous.Status : incoming.Status,
            RemainingTime = incoming.RemainingTime == "수리중" ? previous.RemainingTime : incoming.RemainingTime,
            CurrentGame = incoming.CurrentGame == "수리중" ? previous.CurrentGame : incoming.CurrentGame
        };
    }
}
