using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Ranking rules of a "rank" mission: the score metric, the thresholds a member must reach to be
/// ranked, and the prizes by rank (1 first, no gaps).
/// </summary>
public sealed record GameMissionRankingSettingsSnapshot(
    string ScoreMetric = "wins",
    int MinimumGames = 1,
    double MinimumDamage = 0,
    int MinimumKillsAssists = 0,
    IReadOnlyList<GameMissionRankPrizeSnapshot>? Prizes = null);

public sealed record GameMissionRankPrizeSnapshot(
    int Rank,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? Rewards = null);

/// <summary>
/// One member's standing in a mission period. Rank is 0 for members who are not rank-eligible.
/// </summary>
public sealed record GameMissionMemberProgressSnapshot(
    string MemberId,
    string PcNumber,
    string PeriodKey,
    double ProgressValue,
    IReadOnlyList<string> AchievedTierIds,
    int Rank,
    bool IsRankEligible,
    bool HasPendingRecords,
    string? PlayerDisplayName,
    string LastPlayedAtUtc,
    string LastDataId,
    int Wins)
{
    public int GameCount { get; init; }
}

/// <summary>
/// A reward a member may be granted: a reached tier (PrizeRank 0) or a rank prize (TierId empty),
/// with the record that earned it.
/// </summary>
public sealed record GameMissionGrantCandidateSnapshot(
    string MemberId,
    string PcNumber,
    string PeriodKey,
    string TierId,
    int PrizeRank,
    string SourceDataId,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> Rewards);
