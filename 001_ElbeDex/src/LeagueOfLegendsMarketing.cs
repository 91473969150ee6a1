/*
 * Maps free-form or localized labels onto fixed internal codes for marketing missions and rewards,
 * and back again, using static lookup tables. It covers equipment names for one game and goal
 * metrics for another. Most small classes follow one pattern: Normalize folds aliases into a
 * canonical code with a fallback default, ToDisplayName goes through Normalize before picking a
 * Korean label, and FromDisplayName accepts only exact labels. The goal-metric class keeps its
 * definitions in one list, and every lookup, display name and validity check is answered by
 * scanning that list. All state is static and initialized once, with no setters exposed.
 */
namespace ElbeDex;

/// <summary>
/// One selectable piece of equipment, pairing the identifier stored by callers with the label shown
/// for it; ToDisplayName matches on Id ignoring case.
/// </summary>
public sealed record ValorantMarketingEquipmentOption(string Id, string DisplayName);

public static class ValorantMarketingEquipmentCatalog
{
    public const string WeaponMetric = "economy.weapon";
    public const string ArmorMetric = "economy.armor";

    /// <summary>
    /// A metric equal to ArmorMetric in any letter case searches Armor, and any other metric,
    /// including null or WeaponMetric, searches Weapons. The id is trimmed, and null becomes empty.
    /// If no option matches, the trimmed id itself is returned, so an unknown id shows as raw text
    /// rather than failing. Example: ("ECONOMY.ARMOR", " 822BCAB2-40A2-324E-C137-E09195AD7692 ")
    /// returns "Heavy Armor", while the same id under WeaponMetric returns the trimmed id
    /// unchanged.
    /// </summary>
    public static string ToDisplayName(string metric, string id)
    {
        IReadOnlyList<ValorantMarketingEquipmentOption> options = string.Equals(metric, ArmorMetric, StringComparison.OrdinalIgnoreCase)
            ? Armor
            : Weapons;
        var normalizedId = (id ?? string.Empty).Trim();
        // FirstOrDefault means the first option with a matching Id wins, and the null-conditional
        // falls back to the id when nothing matches.
        return options.FirstOrDefault(option => string.Equals(option.Id, normalizedId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? normalizedId;
    }

    /// <summary>
    /// Weapon options in display order; ids are compared ignoring case, so their stored casing does
    /// not matter to lookups.
    /// </summary>
    public static IReadOnlyList<ValorantMarketingEquipmentOption> Weapons { get; } =
    [
        new("29a0cfab-485b-f5d5-779a-b59f85e204a8", "Classic"),
        new("42da8ccc-40d5-affc-beec-15aa47b42eda", "Shorty"),
        new("44d4e95c-4157-0037-81b2-17841bf2e8e3", "Frenzy"),
        new("1baa85b4-4c70-1284-64bb-6481dfc3bb4e", "Ghost"),
        new("e336c6b8-418d-9340-d77f-7a9e4cfe0702", "Sheriff"),
        new("f7e1b454-4ad4-1063-ec0a-159e56b58941", "Stinger"),
        new("462080d1-4035-2937-7c09-27aa2a5c27a7", "Spectre"),
        new("910be174-449b-c412-ab22-d0873436b21b", "Bucky"),
        new("ec845bf4-4f79-ddda-a3da-0db3774b2794", "Judge"),
        new("ae3de142-4d85-2547-dd26-4e90bed35cf7", "Bulldog"),
        new("4ade7faa-4cf1-8376-95ef-39884480959b", "Guardian"),
        new("ee8e8d15-496b-07ac-e5f6-8fae5d4c7b1a", "Phantom"),
        new("9c82e19d-4575-0200-1a81-3eacf00cf872", "Vandal"),
        new("410b2e0b-4ceb-1321-1727-20858f7f3477", "Bandit"),
        new("c4883e50-4494-202c-3ec3-6b8a9284f00b", "Marshal"),
        new("5f0aaf7a-4289-3998-d5ff-eb9a5cf7ef5c", "Outlaw"),
        new("a03b24d3-4319-996d-0f8c-94bbfba1dfc7", "Operator"),
        new("55d8a0f4-4274-ca67-fe2c-06ab45efdf58", "Ares"),
        new("63e6c2b6-4a8e-869c-3d4c-e38355226584", "Odin"),
        new("2f59173c-4bed-b6c3-2191-dea9b58be9c7", "Melee")
    ];

    /// <summary>
    /// Only three armor options, searched when the metric is ArmorMetric.
    /// </summary>
    public static IReadOnlyList<ValorantMarketingEquipmentOption> Armor { get; } =
    [
        new("4dec83d5-4902-9ab3-bed6-a7a390761157", "Light Armor"),
        new("b1b9086d-41bd-a516-5d29-e3b34a6f1644", "Regen Shield"),
        new("822bcab2-40a2-324e-c137-e09195ad7692", "Heavy Armor")
    ];

}

public static class MarketingMissionTypes
{
    public const string Competition = "competition";
    public const string Achievement = "achievement";
    private const string CompetitionDisplayName = "경쟁";
    private const string AchievementDisplayName = "달성";

    /// <summary>
    /// Unrecognized, null or empty input falls to Achievement, so this always returns one of the
    /// two codes. Competition is only reached through the listed English aliases or the Korean
    /// competition label.
    /// </summary>
    public static string Normalize(string? type)
    {
        // The switch arms are lowercase, so the identifier is lowercased first; the Korean labels
        // are unaffected by ToLowerInvariant.
        var normalized = InputSecurity.NormalizeIdentifier(type, 40, "").ToLowerInvariant();
        return normalized switch
        {
            Competition or "competitive" or "race" or "first" or CompetitionDisplayName => Competition,
            Achievement or "goal" or AchievementDisplayName or "achieve" or "target" => Achievement,
            _ => Achievement
        };
    }

    public static string ToDisplayName(string? type)
    {
        // Because Normalize defaults to Achievement, any unknown type is shown with the
        // achievement label.
        return Normalize(type) == Competition ? CompetitionDisplayName : AchievementDisplayName;
    }

    /// <summary>
    /// Stricter than Normalize: only the exact trimmed competition label yields Competition, so
    /// passing the English code "competition" here returns Achievement.
    /// </summary>
    public static string FromDisplayName(string? displayName)
    {
        return (displayName ?? string.Empty).Trim() is CompetitionDisplayName
            ? Competition
            : Achievement;
    }

    /// <summary>
    /// The order here, competition then achievement, is the order callers get for a label list.
    /// </summary>
    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        CompetitionDisplayName,
        AchievementDisplayName
    ];
}

public static class MarketingRewardReceiveModes
{
    public const string Once = "once";
    public const string Repeat = "repeat";
    private const string OnceDisplayName = "1회";
    private const string RepeatDisplayName = "반복수령";

    /// <summary>
    /// Any unlisted value, including null or empty, becomes Once, so repeat payout must be asked
    /// for explicitly through one of the repeat aliases.
    /// </summary>
    public static string Normalize(string? mode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(mode, 40, "").ToLowerInvariant();
        return normalized switch
        {
            Repeat or "repeated" or "repeatable" or "loop" or RepeatDisplayName or "반복" => Repeat,
            "single" or "one-time" or Once or OnceDisplayName or "일회" => Once,
            _ => Once
        };
    }

    public static string ToDisplayName(string? mode)
    {
        // Uses Normalize, so an alias such as "loop" is shown with the repeat label and anything
        // unknown with the once label.
        return Normalize(mode) == Repeat ? RepeatDisplayName : OnceDisplayName;
    }

    public static string FromDisplayName(string? displayName)
    {
        var value = (displayName ?? string.Empty).Trim();
        // Besides the full repeat label, the shorter Korean repeat word is also accepted; every
        // other text, including "repeat" in English, becomes Once.
        return value == RepeatDisplayName || value == "반복"
            ? Repeat
            : Once;
    }

    /// <summary>
    /// The once label comes first, matching the default that Normalize falls back to.
    /// </summary>
    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        OnceDisplayName,
        RepeatDisplayName
    ];
}

/// <summary>
/// Only two codes and two labels are defined here; this class has no Normalize or display-name
/// mapping, so pairing a label with a code is left to callers.
/// </summary>
public static class MarketingRewardPayoutLimitModes
{
    public const string Unlimited = "unlimited";
    public const string Limited = "limited";

    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        "무제한",
        "수량제한"
    ];
}

public static class LeagueOfLegendsMarketingGoalCountModes
{
    public const string Consecutive = "consecutive";
    public const string Target = "target";
    private const string ConsecutiveDisplayName = "연속";
    private const string TargetDisplayName = "목표";

    /// <summary>
    /// Unknown input defaults to Target. The word "achievement" also maps to Target here, unlike in
    /// MarketingMissionTypes, where it is a mission type of its own.
    /// </summary>
    public static string Normalize(string? mode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(mode, 40, "").ToLowerInvariant();
        return normalized switch
        {
            Consecutive or "continuous" or "streak" or "no-loss" or ConsecutiveDisplayName => Consecutive,
            "achievement" or Target or "achieve" or TargetDisplayName or "goal" => Target,
            _ => Target
        };
    }

    public static string ToDisplayName(string? mode)
    {
        // Any value that does not normalize to Consecutive is shown with the target label.
        return Normalize(mode) == Consecutive ? ConsecutiveDisplayName : TargetDisplayName;
    }

    public static string FromDisplayName(string? displayName)
    {
        // Only the exact trimmed consecutive label maps to Consecutive; English codes or aliases
        // passed here give Target.
        return (displayName ?? string.Empty).Trim() == ConsecutiveDisplayName
            ? Consecutive
            : Target;
    }

    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        ConsecutiveDisplayName,
        TargetDisplayName
    ];
}

public static class MarketingRewardTypes
{
	public const string Product = "product";
	public const string TimeCoupon = "time-coupon";
	public const string Mileage = "mileage";
	public const string ProductMileage = "product-mileage";
	public const string DiscountCoupon = "coupon";
	public const string Time = "time";
	public const string ServiceTime = "service-time";

	/// <summary>
	/// Unrecognized input defaults to Product. TimeCoupon, Time and the other time aliases all
	/// collapse into ServiceTime, so no output of this method is ever "time-coupon" or "time".
	/// Example: "Time-Ticket" is lowercased to "time-ticket" and returns "service-time".
	/// </summary>
	public static string Normalize(string? type)
	{
		// Lowercasing matters because all English aliases in the switch are lowercase; Korean
		// aliases are compared as-is, so the discount-coupon label with and without its space are
		// listed separately.
		var normalized = InputSecurity.NormalizeIdentifier(type, 40, "").ToLowerInvariant();
		return normalized switch
		{
			Product or "item" or "goods" or "coupon-product" or "product-coupon" or "상품" => Product,
			Mileage or "마일리지" or "point" or "points" => Mileage,
			ProductMileage or "상품마일리지" => ProductMileage,
			DiscountCoupon or "할인쿠폰" or "할인 쿠폰" => DiscountCoupon,
			ServiceTime or Time or "시간권" or TimeCoupon or "coupon-time" or "서비스시간" or "시간" or "minutes" or "service-minutes" or "time-ticket" => ServiceTime,
			_ => Product
		};
	}

	public static string ToDisplayName(string? type)
	{
		// Five labels are possible, one per code that Normalize can return, with Product taking
		// the default arm.
		return Normalize(type) switch
		{
			Mileage => "마일리지",
			ProductMileage => "상품마일리지",
			DiscountCoupon => "할인 쿠폰",
			ServiceTime => "서비스시간",
			_ => "상품"
		};
	}

	public static string FromDisplayName(string? displayName)
	{
		var value = (displayName ?? string.Empty).Trim();
		// Only these exact strings map back to a type, and any other text yields Product. Every
		// label that ToDisplayName produces maps back to its type. English aliases are not
		// accepted here, only in Normalize.
		return value switch
		{
			"시간권" => ServiceTime,
			"마일리지" => Mileage,
			"상품마일리지" => ProductMileage,
			"할인 쿠폰" => DiscountCoupon,
			"서비스시간" or "시간" => ServiceTime,
			_ => Product
		};
	}

	/// <summary>
	/// Lists three of the five labels that ToDisplayName can produce; the product-mileage and
	/// discount-coupon labels are not included.
	/// </summary>
	public static IReadOnlyList<string> AllDisplayNames { get; } =
	[
		"상품",
		"서비스시간",
		"마일리지"
	];
}

public static class LeagueOfLegendsMarketingGoalMetrics
{
    public const string Win = "win";
    public const string Kills = "kills";
    public const string DeathsAtMost = "deaths-at-most";
    public const string Assists = "assists";
    public const string VisionScore = "vision-score";
    public const string CreepScore = "creep-score";
    public const string GoldEarned = "gold-earned";
    public const string DamageDealtToChampions = "damage-dealt-to-champions";
    public const string DamageTaken = "damage-taken";
    public const string PlayMinutes = "play-minutes";
    public const string ChampionName = "champion-name";

    public const string ValueTypeNumber = "number";
    public const string ValueTypeBoolean = "boolean";
    public const string ValueTypeText = "text";

    /// <summary>
    /// Built on every access by projecting AllDefinitions, so callers get a fresh list each time in
    /// definition order.
    /// </summary>
    public static IReadOnlyList<string> All =>
        AllDefinitions.Select(definition => definition.Metric).ToList();

    /// <summary>
    /// Aliases are resolved first, then the result is kept only if some definition carries that
    /// metric; anything else returns an empty string rather than the input. Metrics without an
    /// alias arm, such as "gold-spent", pass through the default arm unchanged and are validated
    /// the same way.
    /// </summary>
    public static string Normalize(string? metric)
    {
        // Lowercasing means a camel-case metric such as "challenges.killParticipation" comes back
        // as "challenges.killparticipation"; the membership test and FindDefinition compare
        // ignoring case, so it still resolves, but the returned code is not the definition's exact
        // casing.
        var normalized = InputSecurity.NormalizeIdentifier(metric, 80, "").ToLowerInvariant();
        var aliased = normalized switch
        {
            Win or "victory" or "wins" => Win,
            Kills or "kill" => Kills,
            DeathsAtMost or "death" or "deaths" => DeathsAtMost,
            Assists or "assist" => Assists,
            VisionScore or "vision" => VisionScore,
            CreepScore or "cs" or "minions" => CreepScore,
            GoldEarned or "gold" => GoldEarned,
            DamageDealtToChampions or "damage" or "champion-damage" => DamageDealtToChampions,
            DamageTaken or "taken-damage" => DamageTaken,
            PlayMinutes or "duration" or "game-duration" => PlayMinutes,
            ChampionName or "챔피언명" or "championname" or "champion" => ChampionName,
            _ => normalized
        };

        // A linear scan of AllDefinitions, so each Normalize call costs one pass over the list.
        return AllDefinitions.Any(definition => string.Equals(definition.Metric, aliased, StringComparison.OrdinalIgnoreCase))
            ? aliased
            : string.Empty;
    }

    public static string ToDisplayName(string? metric)
    {
        // Empty when the metric does not normalize to a known definition, so callers can test for
        // an empty string instead of null.
        return FindDefinition(metric)?.DisplayName ?? string.Empty;
    }

    /// <summary>
    /// Normalize returns an empty string for unknown input, which matches no definition, so the
    /// result is null in that case. When two definitions share a metric, the first one in the list
    /// is returned.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalMetricDefinition? FindDefinition(string? metric)
    {
        var normalized = Normalize(metric);
        return AllDefinitions.FirstOrDefault(definition => string.Equals(definition.Metric, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a numeric goal. The comparison label is chosen from lowerIsBetter, the "at most"
    /// label when true and the "at least" label otherwise, and the target text is left empty.
    /// Example: the deaths entry passes lowerIsBetter true with a default target of 0, so it gets
    /// the "at most" label and a default of zero.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Number(
        string metric,
        string displayName,
        string sourcePath,
        double defaultTarget,
        string unitText = "",
        bool lowerIsBetter = false)
    {
        return new LeagueOfLegendsMarketingGoalMetricDefinition(
            metric,
            displayName,
            sourcePath,
            ValueTypeNumber,
            lowerIsBetter ? "이하" : "이상",
            unitText,
            defaultTarget,
            lowerIsBetter,
            "");
    }

    /// <summary>
    /// Boolean goals always use the achieved label, no unit, a numeric default of 1 and
    /// lowerIsBetter false, so a goal is met by the flag being present rather than by a threshold.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Bool(
        string metric,
        string displayName,
        string sourcePath)
    {
        return new LeagueOfLegendsMarketingGoalMetricDefinition(
            metric,
            displayName,
            sourcePath,
            ValueTypeBoolean,
            "달성",
            string.Empty,
            1,
            false,
            "");
    }

    /// <summary>
    /// Text goals compare by the match label, carry a numeric default of 0, and keep their default
    /// in the last field as text, for example a champion or position name.
    /// </summary>
    private static LeagueOfLegendsMarketingGoalMetricDefinition Text(
        string metric,
        string displayName,
        string sourcePath,
        string defaultTargetText)
    {
        return new LeagueOfLegendsMarketingGoalMetricDefinition(
            metric,
            displayName,
            sourcePath,
            ValueTypeText,
            "일치",
            string.Empty,
            0,
            false,
            defaultTargetText);
    }

    /// <summary>
    /// The single source of truth for valid metrics: Normalize, FindDefinition, ToDisplayName and
    /// All all read this list, so a metric missing here is rejected even if an alias arm names it.
    /// Entries without a public constant are reachable only by their exact code, compared ignoring
    /// case. The third argument is kept as the definition's source path and is separate from the
    /// metric code, for example "goldEarned" for "gold-earned".
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingGoalMetricDefinition> AllDefinitions { get; } =
    [
        Bool(Win, "승리", "win"),
        Number(Kills, "킬", "kills", 10),
        Number(DeathsAtMost, "데스", "deaths", 0, lowerIsBetter: true),
        Number(Assists, "어시스트", "assists", 10),
        Number(VisionScore, "시야점수", "visionScore", 20),
        Number(CreepScore, "CS", "creep-score", 150),
        Number(GoldEarned, "골드 획득", "goldEarned", 10000, "골드"),
        Number("gold-spent", "골드 사용", "goldSpent", 9000, "골드"),
        Number(DamageDealtToChampions, "챔피언 피해량", "totalDamageDealtToChampions", 15000, "피해"),
        Number(DamageTaken, "받은 피해량", "totalDamageTaken", 15000, "피해"),
        Number(PlayMinutes, "플레이 시간", "play-minutes", 20, "분"),
        Text(ChampionName, "챔피언명", "championName", "Ahri"),
        Number("champion-id", "챔피언 ID", "championId", 1),
        Text("team-position", "팀 포지션", "teamPosition", "JUNGLE"),
        Text("individual-position", "개인 포지션", "individualPosition", "MIDDLE"),
        Text("lane", "라인", "lane", "MIDDLE"),
        Text("role", "역할", "role", "SOLO"),
        Number("champ-level", "챔피언 레벨", "champLevel", 18),
        Number("champ-experience", "챔피언 경험치", "champExperience", 15000),
        Number("bounty-level", "현상금 레벨", "bountyLevel", 3),
        Number("killing-sprees", "킬링 스프리", "killingSprees", 3),
        Number("largest-killing-spree", "최대 연속 킬", "largestKillingSpree", 5),
        Number("largest-multi-kill", "최대 멀티킬", "largestMultiKill", 2),
        Number("double-kills", "더블킬", "doubleKills", 1),
        Number("triple-kills", "트리플킬", "tripleKills", 1),
        Number("quadra-kills", "쿼드라킬", "quadraKills", 1),
        Number("penta-kills", "펜타킬", "pentaKills", 1),
        Number("unreal-kills", "언리얼킬", "unrealKills", 1),
        Number("largest-critical-strike", "최대 치명타", "largestCriticalStrike", 1000),
        Number("longest-time-spent-living", "최장 생존 시간", "longestTimeSpentLiving", 600, "초"),
        Number("total-time-spent-dead", "총 사망 시간", "totalTimeSpentDead", 120, "초", lowerIsBetter: true),
        Number("time-ccing-others", "군중제어 시간", "timeCCingOthers", 30, "초"),
        Number("total-time-cc-dealt", "총 CC 부여 시간", "totalTimeCCDealt", 100, "초"),
        Number("total-damage-dealt", "총 피해량", "totalDamageDealt", 100000, "피해"),
        Number("physical-damage-dealt", "물리 피해량", "physicalDamageDealt", 50000, "피해"),
        Number("magic-damage-dealt", "마법 피해량", "magicDamageDealt", 50000, "피해"),
        Number("true-damage-dealt", "고정 피해량", "trueDamageDealt", 5000, "피해"),
        Number("physical-damage-dealt-to-champions", "챔피언 물리 피해량", "physicalDamageDealtToChampions", 8000, "피해"),
        Number("magic-damage-dealt-to-champions", "챔피언 마법 피해량", "magicDamageDealtToChampions", 8000, "피해"),
        Number("true-damage-dealt-to-champions", "챔피언 고정 피해량", "trueDamageDealtToChampions", 1000, "피해"),
        Number("damage-dealt-to-objectives", "오브젝트 피해량", "damageDealtToObjectives", 10000, "피해"),
        Number("damage-dealt-to-turrets", "포탑 피해량", "damageDealtToTurrets", 3000, "피해"),
        Number("damage-dealt-to-buildings", "건물 피해량", "damageDealtToBuildings", 3000, "피해"),
        Number("damage-self-mitigated", "감소시킨 피해량", "damageSelfMitigated", 10000, "피해"),
        Number("physical-damage-taken", "받은 물리 피해량", "physicalDamageTaken", 10000, "피해"),
        Number("magic-damage-taken", "받은 마법 피해량", "magicDamageTaken", 10000, "피해"),
        Number("true-damage-taken", "받은 고정 피해량", "trueDamageTaken", 1000, "피해"),
        Number("total-heal", "총 회복량", "totalHeal", 5000),
        Number("total-heals-on-teammates", "아군 회복량", "totalHealsOnTeammates", 1000),
        Number("total-damage-shielded-on-teammates", "아군 보호막량", "totalDamageShieldedOnTeammates", 1000),
        Number("total-units-healed", "회복 대상 수", "totalUnitsHealed", 3),
        Number("total-minions-killed", "미니언 처치", "totalMinionsKilled", 150),
        Number("neutral-minions-killed", "정글 몬스터 처치", "neutralMinionsKilled", 20),
        Number("total-ally-jungle-minions-killed", "아군 정글 몬스터 처치", "totalAllyJungleMinionsKilled", 10),
        Number("total-enemy-jungle-minions-killed", "상대 정글 몬스터 처치", "totalEnemyJungleMinionsKilled", 5),
        Number("wards-placed", "와드 설치", "wardsPlaced", 10),
        Number("wards-killed", "와드 제거", "wardsKilled", 3),
        Number("detector-wards-placed", "제어와드 설치", "detectorWardsPlaced", 2),
        Number("vision-wards-bought-in-game", "제어와드 구매", "visionWardsBoughtInGame", 2),
        Number("sight-wards-bought-in-game", "시야와드 구매", "sightWardsBoughtInGame", 1),
        Number("turret-kills", "포탑 파괴", "turretKills", 1),
        Number("turret-takedowns", "포탑 관여", "turretTakedowns", 2),
        Number("turrets-lost", "아군 포탑 손실", "turretsLost", 5, lowerIsBetter: true),
        Number("inhibitor-kills", "억제기 파괴", "inhibitorKills", 1),
        Number("inhibitor-takedowns", "억제기 관여", "inhibitorTakedowns", 1),
        Number("inhibitors-lost", "아군 억제기 손실", "inhibitorsLost", 1, lowerIsBetter: true),
        Number("nexus-kills", "넥서스 파괴", "nexusKills", 1),
        Number("nexus-takedowns", "넥서스 관여", "nexusTakedowns", 1),
        Number("nexus-lost", "아군 넥서스 손실", "nexusLost", 0, lowerIsBetter: true),
        Number("baron-kills", "바론 처치", "baronKills", 1),
        Number("dragon-kills", "드래곤 처치", "dragonKills", 1),
        Number("objectives-stolen", "오브젝트 스틸", "objectivesStolen", 1),
        Number("objectives-stolen-assists", "오브젝트 스틸 도움", "objectivesStolenAssists", 1),
        Number("items-purchased", "아이템 구매", "itemsPurchased", 10),
        Number("consumables-purchased", "소모품 구매", "consumablesPurchased", 2),
        Number("spell1-casts", "Q 사용", "spell1Casts", 50),
        Number("spell2-casts", "W 사용", "spell2Casts", 30),
        Number("spell3-casts", "E 사용", "spell3Casts", 30),
        Number("spell4-casts", "R 사용", "spell4Casts", 5),
        Number("summoner1-casts", "소환사 주문1 사용", "summoner1Casts", 3),
        Number("summoner2-casts", "소환사 주문2 사용", "summoner2Casts", 3),
        Number("all-in-pings", "총공격 핑", "allInPings", 1),
        Number("assist-me-pings", "지원요청 핑", "assistMePings", 1),
        Number("bait-pings", "미끼 핑", "baitPings", 1),
        Number("basic-pings", "기본 핑", "basicPings", 1),
        Number("command-pings", "명령 핑", "commandPings", 1),
        Number("danger-pings", "위험 핑", "dangerPings", 1),
        Number("enemy-missing-pings", "적 사라짐 핑", "enemyMissingPings", 1),
        Number("enemy-vision-pings", "적 시야 핑", "enemyVisionPings", 1),
        Number("get-back-pings", "후퇴 핑", "getBackPings", 1),
        Number("hold-pings", "대기 핑", "holdPings", 1),
        Number("need-vision-pings", "시야 필요 핑", "needVisionPings", 1),
        Number("on-my-way-pings", "이동 중 핑", "onMyWayPings", 1),
        Number("push-pings", "압박 핑", "pushPings", 1),
        Number("vision-cleared-pings", "시야 제거 핑", "visionClearedPings", 1),
        Bool("first-blood-kill", "퍼스트 블러드 킬", "firstBloodKill"),
        Bool("first-blood-assist", "퍼스트 블러드 어시스트", "firstBloodAssist"),
        Bool("first-tower-kill", "첫 포탑 파괴", "firstTowerKill"),
        Bool("first-tower-assist", "첫 포탑 어시스트", "firstTowerAssist"),
        Bool("game-ended-in-surrender", "서렌더 종료", "gameEndedInSurrender"),
        Bool("game-ended-in-early-surrender", "조기 서렌더 종료", "gameEndedInEarlySurrender"),
        Bool("team-early-surrendered", "팀 조기 서렌더", "teamEarlySurrendered"),
        Number("challenges.kda", "KDA", "challenges.kda", 3),
        Number("challenges.killParticipation", "킬 관여율", "challenges.killParticipation", 0.5, "%"),
        Number("challenges.damagePerMinute", "분당 피해량", "challenges.damagePerMinute", 600),
        Number("challenges.goldPerMinute", "분당 골드", "challenges.goldPerMinute", 400),
        Number("challenges.visionScorePerMinute", "분당 시야점수", "challenges.visionScorePerMinute", 1),
        Number("challenges.teamDamagePercentage", "팀 피해 비중", "challenges.teamDamagePercentage", 0.25, "%"),
        Number("challenges.controlWardsPlaced", "챌린지 제어와드 설치", "challenges.controlWardsPlaced", 2),
        Number("challenges.stealthWardsPlaced", "챌린지 일반와드 설치", "challenges.stealthWardsPlaced", 8),
        Number("challenges.wardTakedowns", "챌린지 와드 제거", "challenges.wardTakedowns", 3),
        Number("challenges.skillshotsHit", "스킬샷 적중", "challenges.skillshotsHit", 20),
        Number("challenges.skillshotsDodged", "스킬샷 회피", "challenges.skillshotsDodged", 10),
        Number("challenges.takedowns", "처치 관여", "challenges.takedowns", 15),
        Number("challenges.soloKills", "솔로킬", "challenges.soloKills", 1),
        Number("challenges.multikills", "멀티킬", "challenges.multikills", 1),
        Number("challenges.legendaryCount", "전설 카운트", "challenges.legendaryCount", 1),
        Number("challenges.dragonTakedowns", "드래곤 관여", "challenges.dragonTakedowns", 1),
        Number("challenges.baronTakedowns", "바론 관여", "challenges.baronTakedowns", 1),
        Number("challenges.riftHeraldTakedowns", "전령 관여", "challenges.riftHeraldTakedowns", 1),
        Number("challenges.epicMonsterSteals", "에픽 몬스터 스틸", "challenges.epicMonsterSteals", 1),
        Number("challenges.turretTakedowns", "챌린지 포탑 관여", "challenges.turretTakedowns", 2),
        Number("challenges.turretPlatesTaken", "포탑 방패 획득", "challenges.turretPlatesTaken", 2),
        Number("challenges.saveAllyFromDeath", "아군 생존 지원", "challenges.saveAllyFromDeath", 1),
        Bool("challenges.perfectGame", "퍼펙트 게임", "challenges.perfectGame"),
        Bool("challenges.hadAfkTeammate", "AFK 팀원 있음", "challenges.hadAfkTeammate"),
        Bool("challenges.flawlessAces", "무결점 에이스", "challenges.flawlessAces"),
        Bool("challenges.fullTeamTakedown", "전원 처치 관여", "challenges.fullTeamTakedown")
    ];
}
