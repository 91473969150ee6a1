/*
 * Converts the team room client snapshot to and from JSON through an intermediate record, and
 * decides whether an expired seat may be resumed. Reading fills the Wire record from JSON and
 * passes its fields by position to the snapshot constructor. Writing builds anonymous objects for
 * the snapshot and its nested rooms, seats, pools and entry, so only the listed properties are
 * written. The reentry policy accepts a record only inside a 30-minute window after it ended, and
 * only for its owner unless the request is a login-screen preview.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ElbeDex;
public sealed class TeamRoomCustomerSnapshotConverter : JsonConverter<TeamRoomClientSnapshot>
{
    public override TeamRoomClientSnapshot Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null yields a Wire with every default, such as PaymentMode "none", so Read never
        // returns null; fields missing from the JSON take the record defaults too.
        Wire wire = JsonSerializer.Deserialize<Wire>(ref reader, options) ?? new();
        // The seventh and eighth constructor arguments are always 0 and an empty string, and Write
        // emits nothing for them, so those values never survive a round trip.
        return new(
            wire.Enabled, wire.Rooms, wire.MyEntry, wire.MyRank, wire.WaitingCount, wire.Pools,
            0, "", wire.MyTargetHasFreeRoom, wire.MyTargetIsUsing, wire.RemoteQueueEnabled,
            wire.AutoSettleEnabled, wire.SeatZeroBalanceLoginAllowed, wire.CompanionEntry,
            wire.MyEntryPaymentKind, wire.MyEntryPaymentAmount, wire.MyEntryRefundNote,
            wire.PaymentMode, wire.SeatLoginLocked);
    }
    public override void Write(
        Utf8JsonWriter writer, TeamRoomClientSnapshot value, JsonSerializerOptions options)
    {
        TeamRoomQueueEntrySnapshot entry = value.MyEntry;
        // Null Rooms, Pools or Seats lists are written as empty arrays rather than null, while a
        // null MyEntry is written as null; property names still pass through the options' naming
        // policy.
        JsonSerializer.Serialize(writer, new
        {
            value.Enabled, value.MyRank, value.WaitingCount,
            value.MyTargetHasFreeRoom, value.MyTargetIsUsing, value.RemoteQueueEnabled,
            value.AutoSettleEnabled, value.SeatZeroBalanceLoginAllowed, value.SeatLoginLocked,
            value.CompanionEntry, value.MyEntryPaymentKind, value.MyEntryPaymentAmount,
            value.MyEntryRefundNote, value.PaymentMode,
            Rooms = (value.Rooms ?? new List<TeamRoomSnapshot>()).Select(r => new
            {
                r.RoomId, r.Name, r.Capacity, r.HourlyAmount, r.SortOrder, r.IsActive,
                r.WaitingCount, r.MinUsers, r.GraceMinutes, r.SeatNumbers, r.Description,
                r.CurrentUsers, r.LoginWaitUsers, r.IsUsing, r.UnderMinStartedAtUtc,
                r.UnderMinExpired, r.UnderMinRemainSeconds, r.HasCalledEntry,
                r.AssignedPartySize, r.LoginReadyUsers,
                Seats = (r.Seats ?? new List<TeamRoomSeatSnapshot>()).Select(s => new { s.SeatNo, s.State })
            }),
            Pools = (value.Pools ?? new List<TeamRoomPoolSnapshot>()).Select(p => new
            {
                p.PoolId, p.Name, p.Capacity, p.TotalRoomCount, p.FreeRoomCount,
                p.WaitingCount, p.HeldRoomCount, p.MinUsers
            }),
            MyEntry = entry != null ? new
            {
                entry.EntryId, entry.RoomId, entry.RoomName, entry.PcNumber, entry.PartySize, entry.Status,
                entry.RegisteredAtUtc, entry.CalledAtUtc, entry.CompletedAtUtc, entry.TargetType,
                entry.TargetCapacity, entry.CompanionSeats, entry.DeferCount, entry.CancelReason, entry.Source,
                entry.IsRemote, entry.EtaAtUtc, entry.ArrivedAtUtc, entry.ArrivalMethod, entry.TicketNo
            } : null
        }, options);
    }
    // 直列化専用の中間型（読み出しでは null = 既定値に倒す）
    private sealed record Wire(
        bool Enabled = false, List<TeamRoomSnapshot> Rooms = null,
        TeamRoomQueueEntrySnapshot MyEntry = null, int MyRank = 0, int WaitingCount = 0,
        List<TeamRoomPoolSnapshot> Pools = null, bool MyTargetHasFreeRoom = false,
        bool MyTargetIsUsing = false, bool RemoteQueueEnabled = false, bool AutoSettleEnabled = false,
        bool SeatZeroBalanceLoginAllowed = false, TeamRoomCompanionEntrySnapshot CompanionEntry = null,
        string MyEntryPaymentKind = "", int MyEntryPaymentAmount = 0, string MyEntryRefundNote = "",
        string PaymentMode = "none", bool SeatLoginLocked = false);
}
/// <summary>
/// Records which owner and session generation held a seat when its time ended.
/// </summary>
public sealed record TeamRoomExpiredSeatReentry(
    string OwnerId, string SessionGeneration, DateTime EndedAtUtc);
public static class TeamRoomExpiredSeatReentryPolicy
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// EndedAtUtc must not be in the future and must be less than Lifetime old: ended 10:00 is
    /// current at 10:29 but not at 10:30, because the comparison is strict.
    /// </summary>
    public static bool IsCurrent(TeamRoomExpiredSeatReentry entry, DateTime utcNow) =>
        entry != null &&
        !string.IsNullOrWhiteSpace(entry.OwnerId) &&
        !string.IsNullOrWhiteSpace(entry.SessionGeneration) &&
        entry.EndedAtUtc <= utcNow &&
        (utcNow - entry.EndedAtUtc) < Lifetime;

    /// <summary>ログイン画面のプレビューでは所有者を問わず権利を認める。
    /// 通常ログインで他メンバーの記録を借りて席へ戻る経路は設けない。</summary>
    public static bool CanResume(
        TeamRoomExpiredSeatReentry entry, string owner, DateTime utcNow, bool loginScreenPreview = false) =>
        IsCurrent(entry, utcNow) &&
        (loginScreenPreview ||
         (!string.IsNullOrWhiteSpace(owner) &&
          entry.OwnerId.Equals(owner.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Only these four exact, case-sensitive reason strings count as time depletion; any other
    /// value, null included, returns false.
    /// </summary>
    public static bool IsTimeDepletion(string reason) =>
        reason is "time-depleted" or "balance-depleted" or "deduction-depleted" or
                  "offline-server-deadline-depleted";
}
