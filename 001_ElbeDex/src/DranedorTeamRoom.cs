/*
 * Immutable request records for team-room operations: calling a room, extending a wait, control
 * actions, entering, cancelling and cleanup.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record DranedorTeamRoomCallRequest(string RoomId);

public sealed record DranedorTeamRoomWaitExtensionRequest(string ExpectedDeadlineAtUtc);

/// <summary>
/// Action is the only required field; the others default to empty strings or zero when a caller
/// omits them.
/// </summary>
public sealed record DranedorTeamRoomControlRequest(
    string Action,
    string SeatNo = "",
    int Delta = 0,
    int Minutes = 0,
    string SkipReason = "",
    string ExpectedOwner = "",
    string WaitRequestedAtUtc = "");

public sealed record DranedorTeamRoomEnterRequest(
    string How = "none",
    bool Preview = false,
    DranedorTeamEnterSeat? Rep = null,
    IReadOnlyList<DranedorTeamEnterSeat>? Split = null);

public sealed record DranedorTeamEnterSeat(
    string SeatNo,
    string ExpectedOwner,
    int Minutes = 0);

/// <summary>
/// Refund defaults to true unless a caller passes false.
/// </summary>
public sealed record DranedorTeamRoomCancelRequest(bool Refund = true);

public sealed record DranedorTeamRoomCleanupRequest(string RoomId = "");
