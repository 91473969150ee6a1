/*
 * Gathers integer counters with the expiring, exchange and grade records into one immutable value;
 * the observation time stays a string.
 */
namespace ElbeDex;

public sealed record CustomerRewardSummary(
    string ObservedAtUtc,
    int Mileage,
    int ProductMileage,
    int ActiveCouponCount,
    int ClaimableCount,
    int PendingApprovalCount,
    CustomerRewardExpiring Expiring,
    CustomerRewardExchangePolicy Exchange,
    CustomerRewardGradeIdentity Grade);
