/*
 * Maps loosely written marketing game kinds and per-game modes onto fixed lowercase identifiers,
 * and converts modes to and from Korean display names. Each Normalize runs the input through
 * InputSecurity.NormalizeIdentifier with a limit of 40, lowercases it, matches it against aliases
 * and falls back to a per-class default for anything else, including null. ToDisplayName
 * normalizes before choosing a name, so it accepts aliases too. FromDisplayName matches exact
 * trimmed display strings.
 */
namespace ElbeDex;

/// <summary>
/// Unknown or empty values map to LeagueOfLegends, so there is no "none" result; only reward
/// marketing, Valorant and PUBG need an explicit match.
/// </summary>
public static class MarketingGameKinds
{
    public const string LeagueOfLegends = "league-of-legends";
    public const string Valorant = "valorant";
    public const string PubgBattlegrounds = "pubg-battlegrounds";
    public const string RewardMarketing = "reward-marketing";

    public static string Normalize(string? value)
    {
        // Lowercasing happens after NormalizeIdentifier, which is why every alias pattern below is
        // lowercase. For example, a value that comes back as "PUBG" becomes "pubg" and maps to
        // PubgBattlegrounds.
        var normalized = InputSecurity.NormalizeIdentifier(value, 40).ToLowerInvariant();
        return normalized switch
        {
            RewardMarketing => RewardMarketing,
            Valorant or "val" => Valorant,
            PubgBattlegrounds or "pubg" or "battlegrounds" or "battle-ground" or "battle-grounds" or "playerunknowns-battlegrounds" => PubgBattlegrounds,
            _ => LeagueOfLegends
        };
    }
}

public static class LeagueOfLegendsMarketingGameModes
{
    public const string All = "all";
    public const string Ranked = "ranked";
    public const string Normal = "normal";
    public const string Aram = "aram";

    /// <summary>
    /// The display names are listed in the same order as the All, Ranked, Normal and Aram
    /// constants.
    /// </summary>
    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        "모두",
        "랭킹 게임",
        "일반게임",
        "칼바람"
    ];

    public static string Normalize(string? mode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(mode, 40).ToLowerInvariant();
        // Lowercasing leaves the Korean aliases unchanged, and any unmatched input, such as
        // "arena", becomes Ranked.
        return normalized switch
        {
            All or "any" or "all-game" or "all-games" or "전체" or "모두" => All,
            "rank-game" or "랭킹" or Ranked or "rank" or "랭킹게임" => Ranked,
            "일반" or Normal or "일반게임" or "normal-game" => Normal,
            "칼바람" or Aram or "howling-abyss" or "칼바람나락" => Aram,
            _ => Ranked
        };
    }

    public static string ToDisplayName(string? mode)
    {
        // Normalize runs first, so aliases such as "howling-abyss" show the Aram name and unknown
        // modes show the ranked name.
        return Normalize(mode) switch
        {
            All => "모두",
            Normal => "일반게임",
            Aram => "칼바람",
            _ => "랭킹 게임"
        };
    }

    public static string FromDisplayName(string? displayName)
    {
        var normalized = (displayName ?? string.Empty).Trim();
        // This is an exact match on trimmed text with no lowercasing. The ranked display name has
        // no arm of its own and reaches Ranked through the default, as does any other text.
        return normalized switch
        {
            "모두" or "전체" => All,
            "일반게임" => Normal,
            "칼바람" or "칼바람나락" => Aram,
            _ => Ranked
        };
    }
}

public static class ValorantMarketingGameModes
{
    public const string All = "all";
    public const string Competitive = "competitive";
    public const string Unrated = "unrated";
    public const string SpikeRush = "spikerush";
    public const string Deathmatch = "deathmatch";
    public const string TeamDeathmatch = "team-deathmatch";
    public const string Swiftplay = "swiftplay";
    public const string Premier = "premier";
    private const string AllDisplayName = "모두";
    private const string CompetitiveDisplayName = "경쟁전";
    private const string UnratedDisplayName = "일반전";
    private const string SpikeRushDisplayName = "스파이크 돌격";
    private const string DeathmatchDisplayName = "데스매치";
    private const string TeamDeathmatchDisplayName = "팀 데스매치";
    private const string SwiftplayDisplayName = "신속플레이";
    private const string PremierDisplayName = "프리미어";

    /// <summary>
    /// The order matches the constant declarations, with All first.
    /// </summary>
    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        AllDisplayName,
        CompetitiveDisplayName,
        UnratedDisplayName,
        SpikeRushDisplayName,
        DeathmatchDisplayName,
        TeamDeathmatchDisplayName,
        SwiftplayDisplayName,
        PremierDisplayName
    ];

    public static string Normalize(string? mode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(mode, 40).ToLowerInvariant();
        // Display-name constants appear as patterns next to the English aliases, and space-free
        // forms such as the team deathmatch name without its space are listed separately.
        // Unmatched input becomes Competitive.
        return normalized switch
        {
            All or "any" or "all-game" or "all-games" or "전체" or AllDisplayName => All,
            CompetitiveDisplayName or "랭크" or Competitive or "ranked" or "rank" => Competitive,
            UnratedDisplayName or "unranked" or "일반" or "normal" or Unrated => Unrated,
            SpikeRush or "스파이크돌격" or "spike-rush" or "spikerush-game" => SpikeRush,
            "dm" or "death-match" or DeathmatchDisplayName or Deathmatch => Deathmatch,
            "tdm" or "hurm" or "teamdeathmatch" or TeamDeathmatch or "팀데스매치" => TeamDeathmatch,
            Swiftplay or "swift-play" or SwiftplayDisplayName => Swiftplay,
            PremierDisplayName or Premier => Premier,
            _ => Competitive
        };
    }

    public static string ToDisplayName(string? mode)
    {
        // Unknown modes fall to the competitive display name.
        return Normalize(mode) switch
        {
            All => AllDisplayName,
            Unrated => UnratedDisplayName,
            SpikeRush => SpikeRushDisplayName,
            Deathmatch => DeathmatchDisplayName,
            TeamDeathmatch => TeamDeathmatchDisplayName,
            Swiftplay => SwiftplayDisplayName,
            Premier => PremierDisplayName,
            _ => CompetitiveDisplayName
        };
    }

    public static string FromDisplayName(string? displayName)
    {
        var normalized = (displayName ?? string.Empty).Trim();
        // Competitive has no arm of its own, so its display name and any unrecognized text both
        // land on the default.
        return normalized switch
        {
            AllDisplayName or "전체" => All,
            UnratedDisplayName => Unrated,
            SpikeRushDisplayName => SpikeRush,
            DeathmatchDisplayName => Deathmatch,
            TeamDeathmatchDisplayName => TeamDeathmatch,
            SwiftplayDisplayName => Swiftplay,
            PremierDisplayName => Premier,
            _ => Competitive
        };
    }
}

/// <summary>
/// Unlike the other two mode classes, the fallback here is All rather than a ranked-style mode.
/// </summary>
public static class PubgMarketingGameModes
{
    public const string All = "all";
    public const string Solo = "solo";
    public const string SoloFpp = "solo-fpp";
    public const string Duo = "duo";
    public const string DuoFpp = "duo-fpp";
    public const string Squad = "squad";
    public const string SquadFpp = "squad-fpp";
    private const string AllDisplayName = "모두";
    private const string SoloDisplayName = "솔로";
    private const string SoloFppDisplayName = "솔로 FPP";
    private const string DuoDisplayName = "듀오";
    private const string DuoFppDisplayName = "듀오 FPP";
    private const string SquadDisplayName = "스쿼드";
    private const string SquadFppDisplayName = "스쿼드 FPP";

    public static IReadOnlyList<string> AllDisplayNames { get; } =
    [
        AllDisplayName,
        SoloDisplayName,
        SoloFppDisplayName,
        DuoDisplayName,
        DuoFppDisplayName,
        SquadDisplayName,
        SquadFppDisplayName
    ];

    public static string Normalize(string? mode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(mode, 40).ToLowerInvariant();
        // A single leading "normal-" is stripped before matching, so "normal-squad-fpp" becomes
        // "squad-fpp" and maps to SquadFpp. "normal-" alone leaves an empty string, which falls to
        // All.
        if (normalized.StartsWith("normal-", StringComparison.Ordinal))
        {
            normalized = normalized["normal-".Length..];
        }
        return normalized switch
        {
            All or "any" or "all-game" or "all-games" or "전체" or AllDisplayName => All,
            SoloDisplayName or Solo => Solo,
            SoloFpp or "solo-fp" or "solo-fpp-mode" => SoloFpp,
            Duo or DuoDisplayName => Duo,
            DuoFpp or "duo-fp" or "duo-fpp-mode" => DuoFpp,
            SquadDisplayName or Squad => Squad,
            "squad-fp" or SquadFpp or "squad-fpp-mode" => SquadFpp,
            _ => All
        };
    }

    public static string ToDisplayName(string? mode)
    {
        // Everything that normalizes to All, including unknown input, shows the All display name.
        return Normalize(mode) switch
        {
            Solo => SoloDisplayName,
            SoloFpp => SoloFppDisplayName,
            Duo => DuoDisplayName,
            DuoFpp => DuoFppDisplayName,
            Squad => SquadDisplayName,
            SquadFpp => SquadFppDisplayName,
            _ => AllDisplayName
        };
    }

    public static string FromDisplayName(string? displayName)
    {
        var normalized = (displayName ?? string.Empty).Trim();
        // Exact display names are checked first, and other text falls back to Normalize, so its
        // aliases are accepted here too and unknown text ends as All.
        return normalized switch
        {
            SoloDisplayName => Solo,
            SoloFppDisplayName => SoloFpp,
            DuoDisplayName => Duo,
            DuoFppDisplayName => DuoFpp,
            SquadDisplayName => Squad,
            SquadFppDisplayName => SquadFpp,
            _ => Normalize(normalized)
        };
    }
}

public sealed record LeagueOfLegendsMarketingChampionOption(string Id, string DisplayName)
{
    /// <summary>
    /// The URL is computed from Id on every read rather than stored with the record.
    /// </summary>
    public string ImageUrl => LeagueOfLegendsMarketingChampionCatalog.GetChampionImageUrl(Id);
}
