/*
 * Record holding a coupon deduction as coupon id, minutes, amount and optional seconds.
 */
namespace ElbeDex;

public sealed record ProductTimePaymentCouponDeductionSnapshot(
    string CouponId,
    int Minutes,
    int Amount,
    int Seconds = 0);
