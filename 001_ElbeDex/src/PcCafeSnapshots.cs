/*
 * Immutable positional records hold snapshots of marketing settings: a privacy consent text, and a
 * League of Legends campaign whose events nest goals, rewards and an optional game mission, with
 * declared defaults for omitted values.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// UpdatedAtUtc is kept as a string, so no date format is checked here.
/// </summary>
public sealed record MarketingPrivacyConsentSettingsSnapshot(
    string Title = "",
    string Content = "",
    string UpdatedAtUtc = "");

/// <summary>
/// Events defaults to null rather than an empty list, so readers must handle its absence.
/// </summary>
public sealed record LeagueOfLegendsMarketingSettingsSnapshot(
    bool IsEnabled = false,
    IReadOnlyList<LeagueOfLegendsMarketingEventSnapshot>? Events = null);

/// <summary>
/// The first seven parameters have no defaults and must always be supplied; the last six are
/// optional.
/// </summary>
public sealed record LeagueOfLegendsMarketingEventSnapshot(
    string EventId,
    bool IsEnabled,
    string GameMode,
    string MissionTitle,
    string MissionDescription,
    string StartsAtLocal,
    string EndsAtLocal,
    LeagueOfLegendsMarketingGoalSnapshot? Goals = null,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? Rewards = null,
    string MissionType = "achievement",
    string RewardReceiveMode = "once",
    int RewardPayoutLimitCount = 0,
    GameMissionDefinitionSnapshot? GameMission = null);

/// <summary>
/// Every goal parameter is optional; targets default to 0, while RequiredAchievedGameCount defaults
/// to 1.
/// </summary>
public sealed record LeagueOfLegendsMarketingGoalSnapshot(
    int TargetWinStreak = 0,
    int TargetKills = 0,
    int TargetAssists = 0,
    int TargetVisionScore = 0,
    int TargetPlayMinutes = 0,
    bool UseCompositeGoal = true,
    IReadOnlyList<LeagueOfLegendsMarketingGoalCriterionSnapshot>? Criteria = null,
    int RequiredAchievedGameCount = 1,
    string RequiredAchievedGameCountMode = "target");
