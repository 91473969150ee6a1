/*
 * Defines the metric identifiers a game mission can track, which of them each game kind offers,
 * their display names and units, and the records describing a mission definition and its reward
 * tiers. The projection code reads these to label progress and decide tier payment.
 */
namespace ElbeDex;

public static class GameMissionMetrics
{
    public const string Games = "games";
    public const string Wins = "wins";
    public const string Kills = "kills";
    public const string KillsAssists = "kills-assists";
    public const string Aces = "aces";
    public const string Top10 = "top10";
    public const string PlayMinutes = "play-minutes";
    public const string Damage = "damage";
    public const string Headshots = "headshots";

    /// <summary>
    /// The game kind is normalized first, and any kind other than the two named ones gets the
    /// four-metric default list.
    /// </summary>
    public static IReadOnlyList<string> ForGame(string gameKind) => MarketingGameKinds.Normalize(gameKind) switch
    {
        "valorant" => [Games, Wins, Kills, Aces, Headshots],
        "pubg-battlegrounds" => [Games, Wins, Kills, Top10, PlayMinutes, Damage],
        _ => [Games, Wins, KillsAssists, Kills],
    };

    /// <summary>Tiers pay in the order of their targets, the easiest first.</summary>
    public static double TierRank(GameMissionRewardTierSnapshot tier) => tier.TargetValue;

    /// <summary>
    /// Games and any unknown metric fall through to the games-count label.
    /// </summary>
    public static string DisplayName(string metric) => metric switch
    {
        Wins => "승리",
        Kills => "킬",
        KillsAssists => "킬 + 어시스트",
        Aces => "에이스",
        Top10 => "TOP 10",
        PlayMinutes => "생존 시간",
        Damage => "딜량",
        Headshots => "헤드샷",
        _ => "판 수",
    };

    /// <summary>
    /// As with DisplayName, unmatched metrics get the games unit.
    /// </summary>
    public static string Unit(string metric) => metric switch
    {
        Wins => "승",
        Kills => "킬",
        KillsAssists => "킬+어시스트",
        Aces => "회",
        Top10 => "회",
        PlayMinutes => "분",
        Damage => "피해",
        Headshots => "회",
        _ => "판",
    };
}

/// <summary>
/// Defaults describe a tiered mission counting wins. The projection treats every Structure other
/// than "rank" as tiered.
/// </summary>
public sealed record GameMissionDefinitionSnapshot(
    string Structure = "ladder",
    string Scope = "event",
    string ProgressMetric = "wins",
    IReadOnlyList<GameMissionRewardTierSnapshot>? Tiers = null,
    GameMissionRankingSettingsSnapshot? Ranking = null);

/// <summary>
/// The number of Rewards is how many distinct paid reward slots the projection needs before it
/// marks the tier as paid.
/// </summary>
public sealed record GameMissionRewardTierSnapshot(
    string TierId,
    double TargetValue,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? Rewards = null);
