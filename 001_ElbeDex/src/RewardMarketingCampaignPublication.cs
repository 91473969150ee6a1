/*
 * Carries one reward campaign's display texts, progress numbers and claim flags as an immutable
 * value compared by content.
 */
namespace ElbeDex;

/// <summary>
/// Only the first five values are required; ProgressPercent is stored as given, not computed from
/// the counts.
/// </summary>
public sealed record RewardMarketingCampaignPublication(
    string CampaignId,
    string Title,
    string Description,
    string RewardText,
    string PeriodText,
    bool Banner = false,
    string Channel = "app",
    string TriggerType = "",
    double CurrentCount = 0,
    double TargetCount = 0,
    string UnitText = "",
    double ProgressPercent = 0,
    string ProgressText = "",
    string StatusText = "",
    bool IsCompleted = false,
    bool CanClaimReward = false,
    bool IsRewardClaimed = false,
    string GameName = ""
);
