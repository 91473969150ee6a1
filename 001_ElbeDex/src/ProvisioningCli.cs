/*
 * Two immutable positional records that only carry data: a room's state and where a queue
 * assignment came from.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Only RoomId and Name are required; every other member has a default. The list members default to
/// null, and record equality compares those lists by reference, not by content.
/// </summary>
public sealed record TeamRoomSnapshot(
    string RoomId,
    string Name,
    int Capacity = 4,
    int HourlyAmount = 0,
    int SortOrder = 0,
    bool IsActive = true,
    int WaitingCount = 0,
    int MinUsers = 0,
    int GraceMinutes = 5,
    List<string>? SeatNumbers = null,
    string Description = "",
    bool MinOverride = false,
    int UnderMinRemainSeconds = 0,
    int CurrentUsers = 0,
    int LoginWaitUsers = 0,
    bool IsUsing = false,
    int MinRemainingSeconds = 0,
    string MinRemainingSeatNo = "",
    List<TeamRoomSeatSnapshot>? Seats = null,
    string UnderMinStartedAtUtc = "",
    bool UnderMinExpired = false,
    bool HasCalledEntry = false,
    string AssignedEntryId = "",
    string AssignedCustomerName = "",
    int AssignedPartySize = 0,
    int LoginReadyUsers = 0,
    bool HasExplicitSeatBindings = false,
    string UnlockDeadlineAtUtc = "",
    bool CleanupRequired = false,
    string CleanupSinceUtc = "");

/// <summary>
/// All five members are required, and the registration time is kept as a string.
/// </summary>
public sealed record TeamRoomQueueAssignOrigin(
    string RoomId,
    string RoomName,
    string TargetType,
    int TargetCapacity,
    string RegisteredAtUtc);
