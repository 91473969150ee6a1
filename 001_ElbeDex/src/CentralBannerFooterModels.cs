/*
 * Holds request and setting records for footer links and banner slots, plus static vocabularies
 * that force free-form strings into fixed keys. Each Normalize trims, lowercases and checks
 * membership in its All list, returning a default key for null, blank or unknown input. Label
 * methods normalize first, so an unrecognized value gets the default's label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ElbeDex;
public sealed record CentralFooterLinkUpsertRequest (string LinkId, string Kind, string Label, string Href, string Note="", int SortOrder=0, bool IsActive=true, bool OpenInNewTab=false, string? ImageUrl=null);
/// <summary>
/// The setting and request records share one shape. By default they give slide mode, a 6-second
/// interval and no transition.
/// </summary>
public sealed record CentralBannerSlotSetting (string Slot, string Mode="slide", int IntervalSeconds=6, string TransitionEffect="none");
public sealed record CentralBannerSlotSettingRequest(string Slot, string Mode="slide", int IntervalSeconds=6, string TransitionEffect="none");
public static class CentralBannerTransitionEffects
{
    public static readonly IReadOnlyList<string> All = ["none","slidefade","fadezoom","wipe","parallax","stagger","curtain","scale","strips","mesh","glass","blur","scramble","stack"];
    /// <summary>
    /// Example: " Wipe " becomes "wipe", but "fade" is not listed and becomes "none".
    /// </summary>
    public static string Normalize(string? value) { var v=(value??"none").Trim().ToLowerInvariant(); return All.Contains(v)?v:"none"; }
}
public static class CentralBannerSlotModes
{
    public static readonly IReadOnlyList<string> All = ["slide","list"];
    public const string Slide = "slide";
    public const string List = "list";
    /// <summary>
    /// The fallback is "slide". Null is mapped to an empty string, which fails the membership check
    /// and takes that fallback.
    /// </summary>
    public static string Normalize(string? mode) { var value = (mode ?? string.Empty).Trim().ToLowerInvariant(); return All.Contains(value) ? value : Slide; }
    public static string Label(string? mode) => Normalize(mode) == List ? "차례로 늘어놓기" : "돌려 보여주기";
    /// <summary>
    /// Only the two rail slots default to list. The raw slot is compared without normalizing, so
    /// "Rail-Left" gets slide.
    /// </summary>
    public static string DefaultFor(string? slot) => slot is CentralBannerSlots.RailLeft or CentralBannerSlots.RailRight ? List : Slide;
}
public static class CentralFooterLinkKinds
{
    public static readonly IReadOnlyList<string> All = ["footer","partner"];
    public const string Footer = "footer";
    public const string Partner = "partner";
    /// <summary>
    /// Unknown or null kinds fall back to footer.
    /// </summary>
    public static string Normalize(string? kind) { var value = (kind ?? string.Empty).Trim().ToLowerInvariant(); return All.Contains(value) ? value : Footer; }
    public static string Label(string? kind) => Normalize(kind) == Partner ? "제휴사" : "푸터 링크";
}
public static class CentralBannerSlots
{
    public static readonly IReadOnlyList<string> All = ["header","rail-left","rail-right","band-top","band-bottom","strip","side"];
    public const string Header = "header"; public const string RailLeft = "rail-left"; public const string RailRight = "rail-right"; public const string BandTop = "band-top"; public const string BandBottom = "band-bottom"; public const string Strip = "strip"; public const string Side = "side";
    public static string Normalize(string? slot) { var value = (slot ?? string.Empty).Trim().ToLowerInvariant(); return All.Contains(value) ? value : Header; }
    /// <summary>
    /// The discard arm covers header and every unknown slot, since Normalize maps unknown slots to
    /// header.
    /// </summary>
    public static string Label(string? slot) => Normalize(slot) switch
    {
        BandTop => "가운데 띠",
        BandBottom => "아래 띠",
        Strip => "얇은 띠",
        RailLeft => "왼쪽 레일",
        RailRight => "오른쪽 레일",
        Side => "사이드 카드",
        _ => "헤더 가로 배너"
    };
}
