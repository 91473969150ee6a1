/*
 * Defines immutable records with value equality for marketing goal criteria, reward snapshots and
 * payout requests, where a payout request can carry a list of reward snapshots.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex
{
    /// <summary>
    /// A criterion names a metric, with a numeric target defaulting to 0 and a text target
    /// defaulting to the empty string.
    /// </summary>
    public sealed record class LeagueOfLegendsMarketingGoalCriterionSnapshot(
        string Metric,
        double TargetValue = 0,
        string TargetText = "");

    /// <summary>
    /// Optional reward fields default to 0 or the empty string, except GrantAsService, which
    /// defaults to true.
    /// </summary>
    public sealed record class LeagueOfLegendsMarketingRewardSnapshot(
        int Rank,
        string RewardType,
        string RewardName,
        int Amount,
        string ProductCouponId = "",
        string ProductCouponName = "",
        int ProductCouponQuantity = 0,
        int MemberTimeCouponMinutes = 0,
        int GuestTimeChargeMinutes = 0,
        int MileageAmount = 0,
        int ServiceTimeMinutes = 0,
        bool GrantAsService = true,
        string ProductId = "",
        string ProductName = "",
        int ProductUnitPrice = 0);

    /// <summary>
    /// Rewards defaults to null when omitted, so a request may have no reward list.
    /// </summary>
    public sealed record class MarketingRewardPayoutRequest(
        string MemberId,
        string MemberName,
        string PcNumber,
        string GameKind,
        string EventId,
        string EventTitle,
        string MissionType,
        string SourceDataId,
        int RewardOccurrenceIndex,
        int RewardRank,
        IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? Rewards = null);
}
