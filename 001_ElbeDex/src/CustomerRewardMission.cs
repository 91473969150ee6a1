/*
 * Immutable record for one mission; current and target counts are doubles, while trigger, state
 * and delivery mode are plain strings.
 */
namespace ElbeDex;

public sealed record CustomerRewardMission(
    string CampaignId,
    string Title,
    string TriggerType,
    double CurrentCount,
    double TargetCount,
    string UnitText,
    string RewardText,
    string PeriodText,
    string DeliveryMode,
    string State,
    string ClaimKey);
