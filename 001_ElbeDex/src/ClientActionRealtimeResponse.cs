/*
 * Defines an immutable reply for a client action in which four required values identify the reply
 * and its outcome, and every other member is optional and defaults to null.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// As a positional record it gets value equality and with-expressions. Since each optional
/// parameter defaults to null, a caller can name only the members that apply. A reader must treat
/// any optional member, including Error and ErrorCode, as possibly absent, because the record does
/// not tie them to Success.
/// </summary>
public sealed record ClientActionRealtimeResponse(
    string Type,
    string RequestId,
    string Action,
    bool Success,
    string? Error = null,
    List<SeatLayoutSnapshot>? Seats = null,
    SeatLayoutSnapshot? Seat = null,
    List<MemberProfileSnapshot>? Members = null,
    MemberProfileSnapshot? Member = null,
    TimeBillingPolicySnapshot? TimeBillingPolicy = null,
    PaidGameSettingsSnapshot? PaidGameSettings = null,
    TimeCouponBalanceSummary? CouponSummary = null,
    int? UsedValueAmount = null,
    int? DeductedMinutes = null,
    int? DeductedAmount = null,
    int? TargetChargeMinutes = null,
    bool? IsAvailable = null,
    bool? IsValid = null,
    OperationLogSnapshot? Log = null,
    TimeSettlementPreview? SettlementPreview = null,
    int? ExpectedRemainingMinutes = null,
    int? PendingDeductedMinutes = null,
    int? PendingDeductedAmount = null,
    string? ErrorCode = null,
    SeatSettlementDetailSnapshot? FinalSettlementDetail = null,
    SeatSettlementDetailSnapshot? SettlementPreviewDetail = null,
    string? OwnerId = null,
    RatePlanSnapshot? RatePlan = null,
    RfGuestSeatControlSnapshot? RfGuestSeatControl = null,
    TeamRoomClientSnapshot? TeamRoom = null,
    LiveRemainingTimeSnapshot? LiveRemainingTime = null,
    CustomerSeatLoginChallenge? SeatLogin = null,
    CustomerMemberAppLinkSeatView? MemberAppLink = null);
