/*
 * Holds one team room queue entry as a positional record. Only the entry ID, room ID, room name
 * and PC number must be supplied. Every other field falls back to a default: status "waiting",
 * target type "ROOM", zero for counts and blank text for timestamps and other strings.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The list and dictionary members default to null rather than empty, so readers must null-check
/// them. Record equality compares those collections by reference, so two entries whose lists hold
/// the same items are still unequal.
/// </summary>
public sealed record TeamRoomQueueEntrySnapshot(
    string EntryId,
    string RoomId,
    string RoomName,
    string PcNumber,
    string MemberId = "",
    string CustomerName = "",
    int PartySize = 0,
    string PhoneNumber = "",
    string Memo = "",
    string Status = "waiting",
    string RegisteredAtUtc = "",
    string CalledAtUtc = "",
    string CompletedAtUtc = "",
    string TargetType = "ROOM",
    int TargetCapacity = 0,
    List<string>? CompanionSeats = null,
    int DeferCount = 0,
    string CancelReason = "",
    string Source = "",
    bool IsRemote = false,
    string EtaAtUtc = "",
    string ArrivedAtUtc = "",
    string ArrivalMethod = "",
    string AppIdempotencyKey = "",
    string AppRequestFingerprint = "",
    List<TeamRoomPushNoticeSnapshot>? PushNotices = null,
    List<string>? AppActionKeys = null,
    string TicketNo = "",
    TeamRoomEntryPaymentSnapshot? Payment = null,
    bool NoPayException = false,
    Dictionary<string, string>? CompanionOwners = null,
    string UsageStartedAtUtc = "",
    List<TeamRoomSmsNotice>? SmsNotices = null,
    TeamRoomReservationAccess? ReservationAccess = null,
    string WalkInRequestId = "",
    string WalkInRequestFingerprint = "",
    string CanceledBy = "",
    int CallExtensionMinutes = 0,
    TeamRoomQueueAssignOrigin? AssignedFrom = null);
