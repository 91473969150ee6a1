using System.Globalization;

namespace ElbeDex;

/// <summary>
/// Champion selections of a mission goal (Riot champion ids such as "Ahri" or "MonkeyKing", the
/// championName of the match data) and the Data Dragon images of champions, items, summoner
/// spells and runes shown on game records.
/// </summary>
public static class LeagueOfLegendsMarketingChampionCatalog
{
    public const string DataDragonVersion = "14.24.1";
    public const int MaxSelectedIds = 200;
    private const string DataDragonBaseUrl = "https://ddragon.leagueoflegends.com/cdn/";

    private static readonly Dictionary<int, string> SummonerSpellKeys = new()
    {
        [1] = "SummonerBoost", [3] = "SummonerExhaust", [4] = "SummonerFlash", [6] = "SummonerHaste",
        [7] = "SummonerHeal", [11] = "SummonerSmite", [12] = "SummonerTeleport", [13] = "SummonerMana",
        [14] = "SummonerDot", [21] = "SummonerBarrier", [32] = "SummonerSnowball"
    };

    /// <summary>Rune trees and keystones: Korean name and image path under Data Dragon's img folder.</summary>
    private static readonly Dictionary<int, (string Name, string Path)> Runes = new()
    {
        [8000] = ("정밀", "7201_Precision.png"),
        [8100] = ("지배", "7200_Domination.png"),
        [8200] = ("마법", "7202_Sorcery.png"),
        [8300] = ("영감", "7203_Whimsy.png"),
        [8400] = ("결의", "7204_Resolve.png"),
        [8005] = ("집중 공격", "Precision/PressTheAttack/PressTheAttack.png"),
        [8008] = ("치명적 속도", "Precision/LethalTempo/LethalTempoTemp.png"),
        [8021] = ("기민한 발놀림", "Precision/FleetFootwork/FleetFootwork.png"),
        [8010] = ("정복자", "Precision/Conqueror/Conqueror.png"),
        [8112] = ("감전", "Domination/Electrocute/Electrocute.png"),
        [8128] = ("어둠의 수확", "Domination/DarkHarvest/DarkHarvest.png"),
        [9923] = ("칼날비", "Domination/HailOfBlades/HailOfBlades.png"),
        [8214] = ("콩콩이 소환", "Sorcery/SummonAery/SummonAery.png"),
        [8229] = ("신비로운 유성", "Sorcery/ArcaneComet/ArcaneComet.png"),
        [8230] = ("난입", "Sorcery/PhaseRush/PhaseRush.png"),
        [8437] = ("착취의 손아귀", "Resolve/GraspOfTheUndying/GraspOfTheUndying.png"),
        [8439] = ("여진", "Resolve/VeteranAftershock/VeteranAftershock.png"),
        [8465] = ("수호자", "Resolve/Guardian/Guardian.png"),
        [8351] = ("빙결 강화", "Inspiration/GlacialAugment/GlacialAugment.png"),
        [8360] = ("봉인 풀린 주문서", "Inspiration/UnsealedSpellbook/UnsealedSpellbook.png"),
        [8369] = ("선제공격", "Inspiration/FirstStrike/FirstStrike.png")
    };

    public static string GetChampionImageUrl(string? championId)
    {
        var id = NormalizeId(championId);
        return id.Length == 0 ? string.Empty : DataDragonBaseUrl + DataDragonVersion + "/img/champion/" + Uri.EscapeDataString(id) + ".png";
    }

    public static string GetItemImageUrl(int itemId)
        => itemId <= 0 ? string.Empty : DataDragonBaseUrl + DataDragonVersion + "/img/item/" + itemId.ToString(CultureInfo.InvariantCulture) + ".png";

    public static string GetSummonerSpellImageUrl(int spellId)
        => SummonerSpellKeys.TryGetValue(spellId, out var key) ? DataDragonBaseUrl + DataDragonVersion + "/img/spell/" + key + ".png" : string.Empty;

    public static string GetRuneImageUrl(int runeId)
        => Runes.TryGetValue(runeId, out var rune) ? DataDragonBaseUrl + "img/perk-images/Styles/" + rune.Path : string.Empty;

    public static string GetRuneDisplayName(int runeId)
        => Runes.TryGetValue(runeId, out var rune) ? rune.Name : string.Empty;

    /// <summary>
    /// Ids are separated by commas, semicolons, bars or line breaks; characters an id cannot hold
    /// are dropped and repeats (ignoring case) are kept once, in their first order.
    /// </summary>
    public static IReadOnlyList<string> ParseSelectedIds(string? text)
        => (text ?? string.Empty)
            .Split([',', ';', '|', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeId)
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxSelectedIds)
            .ToList();

    public static string FormatSelectedIds(IEnumerable<string>? ids)
        => string.Join(",", ParseSelectedIds(string.Join(",", ids ?? Array.Empty<string>())));

    /// <summary>At most maxCount ids are named; the rest are counted, e.g. "Ahri, Lux 외 3개".</summary>
    public static string ToSelectionDisplayText(string? text, int maxCount)
    {
        var ids = ParseSelectedIds(text);
        var shown = string.Join(", ", ids.Take(Math.Max(1, maxCount)));
        return ids.Count > Math.Max(1, maxCount) ? $"{shown} 외 {ids.Count - Math.Max(1, maxCount):N0}개" : shown;
    }

    private static string NormalizeId(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Take(40).ToArray());
}
