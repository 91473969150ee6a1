namespace ElbeDex;

/// <summary>
/// Save-time validation and backward-compatible preservation for the card/
/// transfer time split, mirroring <see cref="RatePlanPurchaseGradePolicy"/>:
/// a legacy client stamp (no transfer source) keeps the stored split.
/// </summary>
public static class RatePlanPaymentTimePolicy
{
    public const string InvalidPlanMessage = "카드 지급 시간과 계좌이체 시간 설정을 확인해 주세요.";

    /// <summary>
    /// Card minutes must be null (meaning DurationMinutes is used) or between 1 and 5999. The
    /// source must be null, "cash" or "card", matched case-sensitively.
    /// </summary>
    public static bool IsValid(RatePlanSnapshot plan)
        => plan.CardDurationMinutes is null or >= 1 and <= RatePlanPaymentTime.MaximumMinutes
           && plan.TransferDurationSource is null or "cash" or "card";

    /// <summary>
    /// A client that sent no transfer source keeps the stored split instead of
    /// reverting to all-cash grants.
    /// </summary>
    public static IReadOnlyList<RatePlanSnapshot> PreserveLegacyWrites(
        IEnumerable<RatePlanSnapshot> incoming,
        IEnumerable<RatePlanSnapshot> existing,
        out IReadOnlyList<string> preservedPlanIds)
    {
        // If a stored id is duplicated, the last row wins, unlike the merge, which keeps the
        // first.
        var byId = existing
            .Where(p => !string.IsNullOrWhiteSpace(p.PlanId))
            .GroupBy(p => p.PlanId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var preserved = new List<string>();
        var result = incoming.Select(plan =>
        {
            // A row is rewritten only when it sent no source, matches a stored row by its
            // untrimmed id, and that stored row has a source.
            if (plan.TransferDurationSource is not null
                || !byId.TryGetValue(plan.PlanId ?? string.Empty, out var saved)
                || saved.TransferDurationSource is null)
            {
                return plan;
            }

            // Ids are reported as sent, with an empty string for a null id.
            preserved.Add(plan.PlanId ?? string.Empty);
            return plan with
            {
                CardDurationMinutes = saved.CardDurationMinutes,
                TransferDurationSource = saved.TransferDurationSource
            };
        }).ToArray();
        preservedPlanIds = preserved;
        return result;
    }

    /// <summary>
    /// A newly sold coupon's own PaymentMethod decides its time family
    /// whenever the plan actually splits (transfer receipt = transfer time,
    /// cash receipt = cash time). Coupons that already exist are left as they are.
    /// </summary>
    public static TimeCouponSnapshot CorrectNewSaleCoupon(
        TimeCouponSnapshot coupon,
        bool alreadyExists,
        RatePlanSnapshot? plan)
    {
        // Existing coupons, plans without a split, and non-sale entries are never touched.
        if (alreadyExists || plan is null || !RatePlanPaymentTime.HasSplit(plan)
            || PaymentMethodKinds.IsNonSale(coupon.PaymentMethod))
        {
            return coupon;
        }

        var correctMinutes = RatePlanPaymentTime.ResolveMinutes(plan, coupon.PaymentMethod);
        // Both granted and remaining minutes are reset to the resolved time. This is valid only
        // because the coupon is newly sold and nothing is used yet.
        return coupon.GrantedMinutes != correctMinutes || coupon.RemainingMinutes != correctMinutes
            ? coupon with { GrantedMinutes = correctMinutes, RemainingMinutes = correctMinutes }
            : coupon;
    }
}
