using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>客户端轮询用的作战室队列快照。</summary>
[JsonConverter(typeof(TeamRoomCustomerSnapshotConverter))]
public sealed record TeamRoomClientSnapshot(
    bool Enabled = false,
    List<TeamRoomSnapshot> Rooms = null,
    TeamRoomQueueEntrySnapshot MyEntry = null,
    int MyRank = 0,
    int WaitingCount = 0,
    List<TeamRoomPoolSnapshot> Pools = null,
    int MyRoomMinRemainingSeconds = 0,
    string MyRoomMinRemainingSeatNo = "",
    bool MyTargetHasFreeRoom = false,
    bool MyTargetIsUsing = false,
    bool RemoteQueueEnabled = false,
    bool AutoSettleEnabled = false,
    bool SeatZeroBalanceLoginAllowed = false,
    TeamRoomCompanionEntrySnapshot CompanionEntry = null,
    string MyEntryPaymentKind = "",
    int MyEntryPaymentAmount = 0,
    string MyEntryRefundNote = "",
    string PaymentMode = "none",
    bool SeatLoginLocked = false);
