namespace ElbeDex;

/// <summary>
/// Save-time validation and backward-compatible preservation for member-plan
/// purchase grades. Absent (<c>null</c>) or empty is "every grade". A present
/// list is an allow list matched against the current membership grade.
/// </summary>
public static class RatePlanPurchaseGradePolicy
{
    public const string DeniedMessage = "현재 회원등급으로 구매할 수 없는 요금제입니다. 구매등급을 확인해 주세요.";

    public static bool CanPurchase(RatePlanSnapshot plan, string? membershipGrade)
    {
        // Only Member plans are gated. A null or empty grade list lets every grade buy.
        if (!string.Equals(plan.PlanType, "Member", StringComparison.OrdinalIgnoreCase)
            || plan.PurchaseGrades is not { Length: > 0 })
        {
            return true;
        }

        // Grades are trimmed and compared case-insensitively. Blank entries never match, and a
        // null membership grade matches no non-blank entry.
        return plan.PurchaseGrades.Any(grade =>
            !string.IsNullOrWhiteSpace(grade)
            && string.Equals(grade.Trim(), membershipGrade?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<RatePlanSnapshot> Filter(
        IEnumerable<RatePlanSnapshot> plans,
        string? membershipGrade)
        => plans.Where(plan => CanPurchase(plan, membershipGrade)).ToList();

    /// <summary>
    /// A client that sent no grade list (an explicit <c>null</c>) keeps the
    /// stored grade allowance instead of reverting to "available to every grade".
    /// </summary>
    public static IReadOnlyList<RatePlanSnapshot> PreserveLegacyWrites(
        IEnumerable<RatePlanSnapshot> incoming,
        IEnumerable<RatePlanSnapshot> existing)
    {
        var saved = existing
            .Where(plan => !string.IsNullOrWhiteSpace(plan.PlanId))
            .GroupBy(plan => plan.PlanId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        // Only an explicit null inherits the stored list. An empty array is kept and means every
        // grade. The lookup uses the untrimmed id, and the last stored duplicate wins.
        return incoming.Select(plan =>
            plan.PurchaseGrades is null && saved.TryGetValue(plan.PlanId ?? string.Empty, out var storedPlan)
                ? plan with { PurchaseGrades = storedPlan.PurchaseGrades }
                : plan).ToList();
    }

    /// <summary>
    /// Whether a newly sold member coupon must already be covered by the active
    /// plan's current grade-specific allowance. Coupons already present are
    /// historical records and are deliberately outside this gate.
    /// </summary>
    public static bool NeedsNewCouponValidation(TimeCouponSnapshot coupon, bool alreadyExists)
        => !alreadyExists &&
           !PaymentMethodKinds.IsNonSale(coupon.PaymentMethod) &&
           string.Equals(coupon.OwnerType, "Member", StringComparison.OrdinalIgnoreCase);
}
