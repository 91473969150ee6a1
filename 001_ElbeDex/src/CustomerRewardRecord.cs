/*
 * Immutable positional records with value equality carry customer reward data: a coupon page with
 * an optional cursor, individual coupons, grade benefits and thresholds, and progress measures;
 * every timestamp stays a string, unparsed.
 */
namespace ElbeDex;

public sealed record CustomerRewardCoupons(
    string ObservedAtUtc,
    IReadOnlyList<CustomerRewardCoupon> Items,
    string? NextCursor);

public sealed record CustomerRewardCoupon(
    string CouponId,
    string Kind,
    string? ProductId,
    string ProductName,
    int RemainingQuantity,
    int Amount,
    bool Percent,
    string GrantedAtUtc,
    string ExpiresAtUtc,
    string? CampaignName,
    string Status,
    string? EndedAtUtc);

public sealed record CustomerRewardGrade(
    int Rank,
    string Name,
    string IconKey,
    int PcDiscountRate,
    int ProductDiscountRate,
    int RatePlanDiscountRate,
    int BonusMinutes,
    int MileageRate,
    bool PrioritySeat,
    bool EventBenefit,
    int UsageHoursThreshold,
    long PurchaseAmountThreshold);

/// <summary>
/// UsageHours is double while UsageHoursThreshold is int, so comparing them promotes the threshold
/// to double.
/// </summary>
public sealed record CustomerRewardGradeProgress(
    double UsageHours,
    long PurchaseAmount);
