/*
 * Immutable records carry reward data to the customer app: mission boards and attendance, wallet
 * and summary figures, mileage history, coupons, referrals and membership grades. The projection
 * methods build them from reward state and member snapshots. Most timestamps travel as strings,
 * while the member coupon board uses DateTime. Summary and grade records nest smaller records.
 * Paged results carry NextPageCursor, which is null when no further page exists.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CustomerRewardMissionBoard(string SnapshotAtUtc, IReadOnlyList<ClientMarketingMissionItem> Campaigns, int CompletedCount);

public sealed record CustomerRewardMissions(string SnapshotAtUtc, IReadOnlyList<CustomerRewardMission> Missions, CustomerRewardAttendance Attendance);
/// <summary>
/// State is one of pendingApproval, claimed, claimable, complete or progress. ClaimKey is a
/// lowercase hex HMAC token, not a raw identifier.
/// </summary>
public sealed record CustomerRewardMission(string CampaignId, string Title, string TriggerType, int Progress, int Target, string Unit, string Reward, string Period, string RewardMode, string State, string ClaimKey);
public sealed record CustomerRewardAttendance(string Month, IReadOnlyList<CustomerRewardAttendanceDay> Days, int CurrentStreakDays);
/// <summary>
/// Day is the day of the month in Korean local time; Minutes is that day's recorded usage.
/// </summary>
public sealed record CustomerRewardAttendanceDay(int Day, int Minutes);
public sealed record CustomerRewardSummary(string SnapshotAtUtc, int MileageBalance, int ProductMileageBalance, int ActiveCouponCount, int ClaimableRewardCount, int PendingApprovalCount, CustomerRewardExpiring Expiring, CustomerRewardExchangePolicy Exchange, CustomerRewardGradeIdentity Grade);
public sealed record CustomerRewardGradeIdentity(int Rank, string Name, string IconKey);
public sealed record CustomerRewardExpiring(int Amount, string? NearestAtUtc);
/// <summary>
/// RemainingDailyMinutes is int.MaxValue when no daily time limit is configured.
/// CrossUseDuringExchange keeps its false default when built by Summary.
/// </summary>
public sealed record CustomerRewardExchangePolicy(bool Enabled, int UnitPoint, int UnitMinute, int MinimumRemainingMinutes, int RemainingDailyMinutes, bool CrossUseDuringExchange = false);
public sealed record ClientMarketingWalletSummarySnapshot(int MileageBalance, int ProductMileageBalance, int ActiveCouponCount, int ClaimableRewardCount);
public sealed record ClientMarketingMemberCouponBoard(string MemberId, string MemberName, string MemberPhone, IReadOnlyList<ClientMarketingMemberCouponItem> ActiveCoupons, IReadOnlyList<ClientMarketingMemberCouponItem> HistoryCoupons, DateTime SnapshotAtUtc);

public sealed record CustomerRewardHistory(string SnapshotAtUtc, IReadOnlyList<CustomerRewardHistoryItem> Items, CustomerRewardMonthSummary Summary, string? NextPageCursor);
/// <summary>
/// Deltas are signed: uses, expiries and revoked rewards are negative. WalletProductDelta adds
/// product amounts to the number of coupon rewards.
/// </summary>
public sealed record CustomerRewardHistoryItem(string OccurredAtUtc, string Kind, string Title, string Detail, long MileageDelta, long ProductMileageDelta, long TimeDeltaMinutes, long WalletProductDelta);
/// <summary>
/// MileageExpired is mileage due to expire between now and the end of the month, capped by the
/// current balance.
/// </summary>
public sealed record CustomerRewardMonthSummary(long MileageEarned, long MileageUsed, long MileageExpired);

/// <summary>
/// Kind is product or discount. ExpiresAtUtc is empty for product coupons, and FinalizedAtUtc stays
/// null while the coupon is active.
/// </summary>
public sealed record CustomerRewardCoupon(string CouponId, string Kind, string ProductId, string ProductName, long ProductRemaining, long DiscountAmount, bool IsPercent, string GrantedAtUtc, string ExpiresAtUtc, string Source, string Status, string? FinalizedAtUtc);
public sealed record CustomerRewardCoupons(string SnapshotAtUtc, IReadOnlyList<CustomerRewardCoupon> Items, string? NextPageCursor);

public sealed record CustomerRewardReferralProgress(string SnapshotAtUtc, CustomerRewardReferralCampaign? Campaign, IReadOnlyList<CustomerRewardReferral> Items);
public sealed record CustomerRewardReferralCampaign(string RewardSummary, string Description, int TargetCount);
/// <summary>
/// ReferralReference is an HMAC token of the referred member id. Status is excluded, checking or
/// counted.
/// </summary>
public sealed record CustomerRewardReferral(string ReferralReference, string ReferredAtUtc, string Status);

public sealed record CustomerRewardGrades(string SnapshotAtUtc, CustomerRewardGradeIdentity? CurrentRank, IReadOnlyList<CustomerRewardGrade> Ranks, CustomerRewardGradeProgress Progress);
/// <summary>
/// The two requirement values are zero when the matching auto-upgrade option is off.
/// </summary>
public sealed record CustomerRewardGrade(int Rank, string Name, string IconKey, int PcDiscountPercent, int ProductDiscountPercent, int BaseRateDiscountPercent, int BonusMinutes, long BonusMileage, bool PriorityEnabled, bool EventEnabled, double UsageRequirementHours, long PurchaseRequirementAmount);
/// <summary>
/// UsageHours is total usage minutes divided by 60, so 90 minutes becomes 1.5.
/// </summary>
public sealed record CustomerRewardGradeProgress(double UsageHours, long PurchaseAmount);
