/*
 * Immutable request records carry the inputs for team-room dashboard operations: enqueuing
 * walk-ins, assigning or unassigning queue entries, toggling auto-call and running control
 * actions. They hold data only.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>
    /// Omitted text fields default to empty strings rather than null, but CompanionSeats stays null
    /// when omitted; PartySize defaults to 4.
    /// </summary>
    public sealed record TeamRoomWalkInEnqueueRequest(
        string RoomId,
        string CustomerName = "",
        int PartySize = 4,
        string PhoneNumber = "",
        string PcNumber = "",
        List<string>? CompanionSeats = null,
        string Memo = "",
        string RequestedBy = "",
        bool LinkSeatMember = false,
        string ExpectedSeatMemberId = "",
        string ClientRequestId = "");

    /// <summary>대기열 항목을 특정 좌석(TargetRoomId)에 배정한다.</summary>
    public sealed record TeamRoomQueueAssignRequest(
        string TargetRoomId,
        bool CallNow = false,
        string RequestedBy = "");

    /// <summary>대기열 항목의 좌석 배정을 취소하고 다시 대기 상태로 되돌린다.</summary>
    public sealed record TeamRoomQueueUnassignRequest(
        string RequestedBy = "");

    /// <summary>
    /// Neither parameter has a default, so callers must supply both.
    /// </summary>
    public sealed record TeamRoomAutoCallRequest(bool Enabled, string Revision);

    /// <summary>
    /// Every field except Action defaults to an empty string or zero.
    /// </summary>
    public sealed record TeamRoomControlActionRequest(
        string Action,
        string SeatNo = "",
        int Delta = 0,
        int Minutes = 0,
        string TargetRoomId = "",
        string RequestedBy = "",
        string ExpectedOwner = "",
        string WaitRequestedAtUtc = "");
}
