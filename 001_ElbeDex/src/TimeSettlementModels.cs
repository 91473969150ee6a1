namespace ElbeDex;

/// <summary>
/// Usage scope of a time coupon, and the purpose a deduction is made for. "all" coupons pay for
/// seat time and products; "time-only" coupons (reward and refund grants) pay for seat time only.
/// A deduction for a product payment uses ProductPayment. Unknown or empty values count as All.
/// </summary>
public static class TimeCouponUsageScopes
{
    public const string All = "all";
    public const string TimeOnly = "time-only";
    public const string ProductPayment = "product-payment";

    public static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "time-only" => TimeOnly,
            "product-payment" => ProductPayment,
            _ => All
        };
    }

    public static bool AllowsProductPayment(string? value) => Normalize(value) != TimeOnly;
}

public sealed record TimeCouponValueDeductionResult(
    IReadOnlyList<TimeCouponSnapshot> Coupons,
    int DeductedMinutes,
    int DeductedAmount,
    int DeductedSeconds = 0);

public sealed record TimeSettlementPreview(
    int ActualUsedMinutes,
    int MinimumChargeMinutes,
    int OriginalTotalMinutes,
    int TargetChargeMinutes,
    int ChargeAdjustmentMinutes,
    int RefundMinutes,
    int OriginalRemainingValueAmount,
    int AfterBaseRemainingValueAmount,
    int OriginalUsedValueAmount,
    int AfterBaseUsedValueAmount,
    int BaseDeductedValueAmount,
    bool UsesRemainingTime,
    bool AllRemainingUsed);

public sealed record TimeRemainingProjection(
    TimeSettlementPreview SettlementPreview,
    IReadOnlyList<TimeCouponSnapshot> BaseSettledCoupons,
    TimeCouponValueDeductionResult PendingDeduction,
    int PendingDeductionTotal,
    int ExpectedRemainingMinutes,
    int ProjectedRemainingValueAmount,
    int DisplayRemainingMinutes,
    int ResolvedRemainingMinutes);
