/*
 * Immutable records for kiosk refund calls: member and guest lookups pair an identifier with a
 * password, reserve requests add a coupon, commits name a reservation, and the member snapshot
 * reports the outcome.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record KioskMemberRefundLookupRequest(
    string MemberId,
    string Password);

public sealed record KioskMemberRefundReserveRequest(
    string MemberId,
    string Password,
    string CouponId);

public sealed record KioskMemberRefundSnapshot(
    string Status,
    string Message,
    int FailedAttempts = 0,
    int MaxFailedAttempts = 5,
    string MemberId = "",
    string SeatNumber = "",
    IReadOnlyList<KioskGuestRefundSnapshot>? Payments = null)
{
    /// <summary>
    /// True only for the exact statuses "refundable" and "no-payments", so any other status counts
    /// as unauthenticated.
    /// </summary>
    public bool IsAuthenticated => Status is "refundable" or "no-payments";
}

public sealed record KioskGuestRefundLookupRequest(
    string GuestNumber,
    string Password);

public sealed record KioskGuestRefundReserveRequest(
    string GuestNumber,
    string Password,
    string CouponId);

public sealed record KioskGuestRefundCommitRequest(
    string ReservationId,
    string CouponId);
