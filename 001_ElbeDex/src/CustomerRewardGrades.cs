using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The grade ladder, the customer's current standing, and the progress toward the next step.
/// </summary>
public sealed record CustomerRewardGrades(string ObservedAtUtc, CustomerRewardGradeIdentity Current, IReadOnlyList<CustomerRewardGrade> Grades, CustomerRewardGradeProgress Progress);

/// <summary>
/// The referral reward terms: what the referrer earns, what the friend gets, and the
/// invited count that earns the reward.
/// </summary>
public sealed record CustomerRewardReferralCampaign(string RewardText, string FriendRewardText, int TargetCount);

/// <summary>
/// One referred guest, with the moment it was linked and its state.
/// </summary>
public sealed record CustomerRewardReferral(string ReferredRef, string LinkedAtUtc, string State);

/// <summary>
/// The referral campaign and the friends this customer's referral invited.
/// </summary>
public sealed record CustomerRewardReferralProgress(string ObservedAtUtc, CustomerRewardReferralCampaign? Campaign, IReadOnlyList<CustomerRewardReferral> Referrals);
