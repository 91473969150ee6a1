/*
 * Immutable view models for the marketing game tabs: a game tab holds its event progress items and
 * optional game records, a record tab holds only records, and small icon and badge records supply
 * their display. Both tab types build count badges and icon paths the same way, and the record tab
 * reuses the game tab's icon lookup.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElbeDex;

public sealed record ClientMarketingGameTabItem(
    string GameKind,
    string DisplayName,
    string ShortName,
    string StatusText,
    string UpdatedAtText,
    int RecordCount,
    int CompletedCount,
    IReadOnlyList<ClientMarketingEventProgressItem> Events,
    IReadOnlyList<ClientMarketingGameRecordItem>? GameRecords = null)
{
    public bool HasEvents => Events.Count > 0;
    /// <summary>
    /// N0 adds group separators and no decimals in the current culture, so 1234 events show as
    /// "1,234" under en-US.
    /// </summary>
    public string BadgeText => Events.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    internal static string GetGameIconSource(string gameKind)
    {
        // Null becomes empty, and case and outer spaces are dropped, so " Valorant " still
        // matches; unmatched input, including empty, gets the default icon.
        var normalized = (gameKind ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Contains("valorant", StringComparison.Ordinal)) return "/Assets/MarketingEventIcons/game-valorant.png";
        if (normalized.Contains("pubg", StringComparison.Ordinal) || normalized.Contains("battleground", StringComparison.Ordinal) || normalized.Contains("battle-ground", StringComparison.Ordinal)) return "/Assets/MarketingEventIcons/game-battlegrounds.png";
        // Checks run in order and match by substring, so a kind containing "valorant" or "pubg" is
        // resolved before these league tests.
        if (normalized.Contains("league", StringComparison.Ordinal) || normalized.Contains("legends", StringComparison.Ordinal) || normalized.Contains("lol", StringComparison.Ordinal) || normalized == "league-of-legends") return "/Assets/MarketingEventIcons/game-league-of-legends.png";
        return "/Assets/MarketingEventIcons/game-default.png";
    }

    public string IconSource => GetGameIconSource(GameKind);
}

public sealed record ClientMarketingGameRecordTabItem(
    string GameKind,
    string DisplayName,
    IReadOnlyList<ClientMarketingGameRecordItem> Records)
{
    public bool HasRecords => Records.Count > 0;
    public string BadgeText => Records.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string IconSource => ClientMarketingGameTabItem.GetGameIconSource(GameKind);
    /// <summary>
    /// Every normalized kind other than the two listed, including unknown ones, is labelled LOL.
    /// </summary>
    public string ShortName => MarketingGameKinds.Normalize(GameKind) switch
    {
        "valorant" => "VAL",
        "pubg-battlegrounds" => "PUBG",
        _ => "LOL"
    };
}

public sealed record ClientMarketingRecordIconItem(string Source, string Tooltip = "")
{
    public bool HasSource => !string.IsNullOrWhiteSpace(Source);
}

public sealed record ClientMarketingRecordBadgeItem(string Text, string Background, string Foreground = "#FFFFFFFF")
{
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}
