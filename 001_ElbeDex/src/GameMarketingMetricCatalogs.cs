/*
 * Holds two static goal-metric catalogs, one per game. Each is a fixed list of definitions built
 * once through private Number, Bool and Text helpers, which set the value type, compare text, unit
 * and default target. A caller's metric name goes through Normalize, which lowercases it and folds
 * known aliases onto a canonical key. Normalize returns that key only when a definition with it
 * exists, and an empty string otherwise. FindDefinition and ToDisplayName both call Normalize, so
 * every alias resolves to the same definition as its key. Both catalogs use the same definition
 * record type and share key strings such as win and kills.
 */
namespace ElbeDex;

public static class ValorantMarketingGoalMetrics
{
    public const string Win = "win";
    public const string Kills = "kills";
    public const string DeathsAtMost = "deaths-at-most";
    public const string Assists = "assists";
    public const string Score = "score";
    public const string Headshots = "headshots";
    public const string HeadshotRate = "headshot-rate";
    public const string DamageMade = "damage-made";
    public const string DamageReceived = "damage-received";
    public const string PlayMinutes = "play-minutes";
    public const string RoundsPlayed = "rounds-played";
    public const string EconomyWeapon = "economy.weapon";
    public const string EconomyArmor = "economy.armor";

    /// <summary>
    /// Projects the keys of AllDefinitions in list order, building a new list on every read.
    /// </summary>
    public static IReadOnlyList<string> All => AllDefinitions.Select(definition => definition.Metric).ToList();

    public static string Normalize(string? metric)
    {
        // Lowercasing after NormalizeIdentifier lets the alias cases below, all written in
        // lowercase, match input in any letter case.
        var normalized = InputSecurity.NormalizeIdentifier(metric).ToLowerInvariant();
        // Names outside the alias table pass through unchanged, so keys such as bodyshots or
        // economy.weapon still resolve when typed exactly. For example, input that normalizes to
        // "deaths" becomes deaths-at-most, while "bodyshot" has neither an alias nor a definition
        // and ends as an empty string.
        var aliased = normalized switch
        {
            Win or "won" or "victory" or "wins" => Win,
            "kill" or Kills => Kills,
            "death" or DeathsAtMost or "deaths" => DeathsAtMost,
            Assists or "assist" => Assists,
            Score or "combat-score" => Score,
            Headshots or "headshot" or "head-shots" => Headshots,
            HeadshotRate or "headshot-percent" or "headshot-percentage" => HeadshotRate,
            "damage" or "damage-dealt" or DamageMade => DamageMade,
            "damage-taken" or DamageReceived or "received-damage" => DamageReceived,
            PlayMinutes or "duration" or "game-duration" => PlayMinutes,
            RoundsPlayed or "round-count" => RoundsPlayed,
            _ => normalized
        };

        // Membership is checked ignoring case because some keys, like ability.grenadeCasts, hold
        // capitals while aliased is all lowercase. The lowercase form is what gets returned, so
        // the result can differ in case from the definition's Metric.
        return AllDefinitions.Any(definition => string.Equals(definition.Metric, aliased, StringComparison.OrdinalIgnoreCase))
            ? aliased
            : string.Empty;
    }

    public static string ToDisplayName(string? metric)
    {
        // Unknown names give an empty string rather than null.
        return FindDefinition(metric)?.DisplayName ?? string.Empty;
    }

    public static LeagueOfLegendsMarketingGoalMetricDefinition? FindDefinition(string? metric)
    {
        var normalized = Normalize(metric);
        // The comparison ignores case so that the lowercase key from Normalize still finds
        // mixed-case definitions. Unrecognized names come back as null.
        return AllDefinitions.FirstOrDefault(definition => string.Equals(definition.Metric, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The order here sets the order of All. The list is built once during static initialization.
    /// The last two entries read the first item of each ValorantMarketingEquipmentCatalog list, so
    /// both lists need at least one item when this class is first used.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingGoalMetricDefinition> AllDefinitions { get; } =
    [
        Bool(Win, "승리", "won"),
        Number(Kills, "킬", "kills", 10),
        Number(DeathsAtMost, "데스", "deaths", 5, lowerIsBetter: true),
        Number(Assists, "어시스트", "assists", 5),
        Number(Score, "점수", "score", 3000),
        Number(Headshots, "헤드샷", "headshots", 10),
        Number("bodyshots", "몸통", "bodyshots", 20),
        Number("legshots", "다리샷", "legshots", 5),
        Number(HeadshotRate, "헤드샷률", "headshotRate", 30, "%"),
        Number(DamageMade, "가한 피해", "damageMade", 3000, "피해"),
        Number(DamageReceived, "받은 피해", "damageReceived", 3000, "피해", true),
        Number(PlayMinutes, "플레이시간", "play-minutes", 20, "분"),
        Number(RoundsPlayed, "플레이 라운드", "roundsPlayed", 13),
        Number("rounds-won", "승리 라운드", "roundsWon", 13),
        Number("rounds-lost", "패배 라운드", "roundsLost", 5, lowerIsBetter: true),
        Text("agent-id", "요원 ID", "characterId", "agent-id"),
        Text("agent-name", "요원명", "agentName", "제트"),
        Text("map-id", "맵 ID", "mapId", "map-id"),
        Text("map-name", "맵명", "mapName", "어센트"),
        Text("queue-id", "게임종류", "queueId", "competitive"),
        Text("team-id", "팀", "teamId", "Blue"),
        Number("ability.grenadeCasts", "고유 능력 사용", "abilityCasts.grenadeCasts", 3),
        Number("ability.ability1Casts", "능력 1 사용", "abilityCasts.ability1Casts", 5),
        Number("ability.ability2Casts", "능력 2 사용", "abilityCasts.ability2Casts", 5),
        Number("ability.ultimateCasts", "궁극기 사용", "abilityCasts.ultimateCasts", 1),
        Number("economy.loadoutValue", "장비 가치", "economy.loadoutValue", 3000),
        Number("economy.remaining", "남은 크레딧", "economy.remaining", 1000),
        Number("economy.spent", "사용 크레딧", "economy.spent", 3000),
        Text(EconomyWeapon, "무기 ID", "economy.weapon", ValorantMarketingEquipmentCatalog.Weapons[0].Id),
        Text(EconomyArmor, "방어구 ID", "economy.armor", ValorantMarketingEquipmentCatalog.Armor[0].Id)
    ];

    /// <summary>
    /// The compare text is chosen by lowerIsBetter, and the flag is also stored on the definition.
    /// So deaths-at-most, with a default of 5, carries the lower-is-better text and flag.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Number(
        string metric,
        string displayName,
        string sourcePath,
        double defaultTarget,
        string unitText = "",
        bool lowerIsBetter = false)
    {
        return new(metric, displayName, sourcePath, "number", lowerIsBetter ? "이하" : "이상", unitText, defaultTarget, lowerIsBetter);
    }

    /// <summary>
    /// Boolean goals get a fixed target of 1, and their "boolean" value type makes RequiresTarget
    /// false.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Bool(string metric, string displayName, string sourcePath)
    {
        return new(metric, displayName, sourcePath, "boolean", "달성", string.Empty, 1, false);
    }

    /// <summary>
    /// Text goals hold their default in DefaultTargetText, while the numeric target is set to 0 and
    /// LowerIsBetter to false.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Text(string metric, string displayName, string sourcePath, string defaultTargetText)
    {
        return new(metric, displayName, sourcePath, "text", "일치", string.Empty, 0, false, defaultTargetText);
    }
}

/// <summary>
/// Follows the same lookup flow as the Valorant catalog, with its own alias table and definitions.
/// Keys shared by name map to different source paths and defaults here: win reads "win" instead of
/// "won", and kills defaults to 5 instead of 10.
/// </summary>
public static class PubgMarketingGoalMetrics
{
    public const string Win = "win";
    public const string Kills = "kills";
    public const string DeathsAtMost = "deaths-at-most";
    public const string Assists = "assists";
    public const string DamageDealt = "damage-dealt";
    public const string PlacementAtMost = "placement-at-most";
    public const string PlayMinutes = "play-minutes";
    public const string Dbnos = "dbnos";
    public const string HeadshotKills = "headshot-kills";
    public const string LongestKill = "longest-kill";
    public const string Heals = "heals";
    public const string Boosts = "boosts";
    public const string Revives = "revives";
    public const string WalkDistance = "walk-distance";
    public const string RideDistance = "ride-distance";
    public const string SwimDistance = "swim-distance";
    public const string Shard = "shard";
    public const string GameMode = "game-mode";
    public const string MapName = "map-name";

    public static IReadOnlyList<string> All => AllDefinitions.Select(definition => definition.Metric).ToList();

    public static string Normalize(string? metric)
    {
        var normalized = InputSecurity.NormalizeIdentifier(metric).ToLowerInvariant();
        // These aliases differ from the Valorant table. "headshots" resolves to headshot-kills,
        // "damage-made" resolves to damage-dealt, and short words such as map, mode, platform and
        // rank map to text or placement keys.
        var aliased = normalized switch
        {
            Win or "won" or "victory" or "wins" => Win,
            "kill" or Kills => Kills,
            "death" or DeathsAtMost or "deaths" => DeathsAtMost,
            Assists or "assist" => Assists,
            "damage" or DamageDealt or "damage-made" => DamageDealt,
            "rank" or "place" or PlacementAtMost or "placement" or "win-place" => PlacementAtMost,
            PlayMinutes or "duration" or "game-duration" => PlayMinutes,
            "dbno" or Dbnos or "knock" or "knocks" => Dbnos,
            HeadshotKills or "headshots" or "headshot" or "headshot-kill" => HeadshotKills,
            LongestKill or "longest-kill-distance" => LongestKill,
            "heal" or Heals => Heals,
            "boost" or Boosts => Boosts,
            Revives or "revive" => Revives,
            "walk" or WalkDistance => WalkDistance,
            "ride" or RideDistance => RideDistance,
            "swim" or SwimDistance => SwimDistance,
            Shard or "platform" => Shard,
            "mode" or GameMode => GameMode,
            "map" or MapName => MapName,
            _ => normalized
        };

        // All 19 keys in this catalog have a constant that appears in the switch above, so each
        // one is reachable by its key or by an alias.
        return AllDefinitions.Any(definition => string.Equals(definition.Metric, aliased, StringComparison.OrdinalIgnoreCase))
            ? aliased
            : string.Empty;
    }

    public static string ToDisplayName(string? metric)
    {
        return FindDefinition(metric)?.DisplayName ?? string.Empty;
    }

    public static LeagueOfLegendsMarketingGoalMetricDefinition? FindDefinition(string? metric)
    {
        var normalized = Normalize(metric);
        return AllDefinitions.FirstOrDefault(definition => string.Equals(definition.Metric, normalized, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<LeagueOfLegendsMarketingGoalMetricDefinition> AllDefinitions { get; } =
    [
        Bool(Win, "승리", "win"),
        Number(Kills, "킬", "kills", 5),
        Number(DeathsAtMost, "데스", "deaths", 0, lowerIsBetter: true),
        Number(Assists, "어시스트", "assists", 1),
        Number(DamageDealt, "가한 피해", "damageDealt", 500, "피해"),
        Number(PlacementAtMost, "순위", "winPlace", 10, "위", true),
        Number(PlayMinutes, "플레이시간", "play-minutes", 20, "분"),
        Number(Dbnos, "기절", "DBNOs", 2),
        Number(HeadshotKills, "헤드샷 킬", "headshotKills", 1),
        Number(LongestKill, "최장거리 킬", "longestKill", 100, "m"),
        Number(Heals, "회복 사용", "heals", 2),
        Number(Boosts, "부스트 사용", "boosts", 2),
        Number(Revives, "부활", "revives", 1),
        Number(WalkDistance, "이동거리", "walkDistance", 1000, "m"),
        Number(RideDistance, "차량 이동", "rideDistance", 1000, "m"),
        Number(SwimDistance, "수영 이동", "swimDistance", 100, "m"),
        Text(Shard, "Shard", "shard", "steam"),
        Text(GameMode, "게임모드", "gameMode", "squad-fpp"),
        Text(MapName, "맵", "mapName", "Erangel")
    ];

    /// <summary>
    /// These helpers have the same shape as the Valorant ones, so definitions from both games share
    /// value types and compare texts.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Number(
        string metric,
        string displayName,
        string sourcePath,
        double defaultTarget,
        string unitText = "",
        bool lowerIsBetter = false)
    {
        return new(metric, displayName, sourcePath, "number", lowerIsBetter ? "이하" : "이상", unitText, defaultTarget, lowerIsBetter);
    }

    private static LeagueOfLegendsMarketingGoalMetricDefinition Bool(string metric, string displayName, string sourcePath)
    {
        return new(metric, displayName, sourcePath, "boolean", "달성", string.Empty, 1, false);
    }

    private static LeagueOfLegendsMarketingGoalMetricDefinition Text(string metric, string displayName, string sourcePath, string defaultTargetText)
    {
        return new(metric, displayName, sourcePath, "text", "일치", string.Empty, 0, false, defaultTargetText);
    }
}
