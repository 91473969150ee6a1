/*
 * Declares immutable data shapes for time coupons: a per-coupon snapshot record, an exception type
 * for conflicting coupon updates, and a summary record of remaining minutes and value.
 */
using Npgsql;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Positional record with value equality; trailing parameters are optional, so callers may omit
/// usage, voiding, payment and seat fields, which then default to zero, empty strings, null
/// amounts, false, and a usage scope of "all".
/// </summary>
public sealed record TimeCouponSnapshot(
    string CouponId,
    string OwnerType,
    string OwnerId,
    string PlanId,
    string PlanType,
    string PlanName,
    int GrantedMinutes,
    int RemainingMinutes,
    int Price,
    string PaymentMethod,
    string PurchasedAtLocal,
    string ExpiresAtLocal,
    string Note,
    int UsedMinutes = 0,
    int UsedAmount = 0,
    int VoidedMinutes = 0,
    int VoidedAmount = 0,
    string LastUsedAtLocal = "",
    int? CashReceivedAmount = null,
    int? CardApprovalAmount = null,
    bool IsPaymentCanceled = false,
    string PaymentCanceledAtUtc = "",
    string UsageScope = "all",
    string SeatNumber = "",
    string SeatMovePassword = "",
    int? ValueAmount = null,
    long MutationVersion = 0,
    int RemainingSecondsRemainder = 0);

/// <summary>
/// Derives from InvalidOperationException, so existing handlers catching that base type also catch
/// this conflict.
/// </summary>
public sealed class TimeCouponConcurrencyException : InvalidOperationException
{
    public TimeCouponConcurrencyException(string message) : base(message)
    {
    }
}

public sealed record TimeCouponBalanceSummary(
    int RemainingMinutes,
    int RemainingValueAmount,
    bool HasCouponHistory);
