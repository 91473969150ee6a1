/*
 * Immutable records carry a team room request, with optional seat QR proof and linked member
 * proofs, and the state snapshot sent back listing pools, rooms and the caller's own entry and
 * room.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Only the member id and credential revision are required; every other field defaults to an empty
/// string, zero or null.
/// </summary>
public sealed record CustomerTeamRoomRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    string EntryId = "",
    string TargetType = "",
    string TargetId = "",
    int PartySize = 0,
    string Mode = "",
    int EtaMinutes = 0,
    IReadOnlyList<string>? CompanionSeats = null,
    string IdempotencyKey = "",
    CustomerTeamRoomQrProof? SeatQrProof = null,
    IReadOnlyList<CustomerPushProof>? LinkedMembers = null);

public sealed record CustomerTeamRoomQrProof(
    string StoreId,
    int SeatNumber,
    string Challenge);

/// <summary>
/// MyEntry and MyRoom are nullable, so a state may carry neither.
/// </summary>
public sealed record CustomerTeamRoomState(
    string ObservedAtUtc,
    bool Enabled,
    bool AppQueueEnabled,
    bool RemoteQueueEnabled,
    IReadOnlyList<CustomerTeamRoomPool> Pools,
    IReadOnlyList<CustomerTeamRoomRoom> Rooms,
    CustomerTeamRoomEntry? MyEntry,
    CustomerTeamRoomMyRoom? MyRoom);

public sealed record CustomerTeamRoomPool(
    string PoolId,
    string Name,
    int Capacity,
    int MinUsers,
    int RoomCount,
    int FreeRoomCount,
    int UsingRoomCount,
    int WaitingCount);
