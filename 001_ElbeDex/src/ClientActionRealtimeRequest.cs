/*
 * A positional record that gathers one request's fields into one value: three required strings
 * plus many optional payloads, so a caller fills in only the fields that its action uses.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Only Type, RequestId and Action must be supplied; every other parameter defaults to null, or
/// false for AllowReissueWithoutRemaining. Record equality compares TeamRoomCompanionSeats by list
/// reference, so two requests holding equal seats in separate lists compare unequal.
/// </summary>
public sealed record ClientActionRealtimeRequest(string Type, string RequestId, string Action, string? PcNumber = null, string? MemberId = null, string? OwnerType = null, string? OwnerId = null, SeatLayoutSnapshot? Seat = null, MemberRegistrationRequest? Registration = null, TimeCouponConsumeRequest? CouponConsume = null, OperationLogSnapshot? Log = null, string? AdminPassword = null, string? Password = null, string? NewPassword = null, TimeCouponValueConsumeRequest? CouponValueConsume = null, TimeCouponFinalSettlementConsumeRequest? CouponFinalSettlement = null, string? VehicleNumber = null, string? CouponUsageScope = null, MemberIdentityVerificationUpdateRequest? IdentityVerificationUpdate = null, string? PlanId = null, string? PaymentMethod = null, bool AllowReissueWithoutRemaining = false, string? RfGuestSeatControlAction = null, string? TeamRoomId = null, string? TeamRoomPhoneNumber = null, string? TeamRoomMemo = null, string? SeatLoginChallenge = null, List<string>? TeamRoomCompanionSeats = null, int? TeamRoomPartySize = null, string? MemberAppLinkChallenge = null, string? MemberAppLinkMatchCode = null);
