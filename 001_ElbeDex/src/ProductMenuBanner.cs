/*
 * Checks menu-board banner data (image slides, optional per-slide links and transition settings)
 * and rebuilds it into a bounded form. ProductMenuBannerDefaults.Normalize walks the slides and
 * checks inline Base64 images by length, decoding and detected type. It passes each slide through
 * the catalog's tile-image normalizer, then rebuilds links, transition, duration and fit with the
 * helper classes above it. One bad slide makes the whole banner normalize to null instead of being
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 메뉴보드에서 같은 가상 카테고리 키로 묶인 여러 이미지를 전환
/// 배너로 표시하기 위한 데이터입니다.
/// </summary>
public sealed record ProductMenuBannerSnapshot(
    IReadOnlyList<ProductThemeImageSnapshot> Slides,
    string Transition = ProductMenuBannerTransitions.Fade,
    int TransitionDurationMilliseconds = 600,
    string ImageFit = "contain")
{
    /// <summary>
    /// 각 슬라이드를 클릭했을 때 열릴 링크입니다. 값이 없거나 목록이 짧으면 링크 없는
    /// 기존 이미지로 표시됩니다.
    /// </summary>
    public IReadOnlyList<ProductMenuBannerLinkSnapshot> SlideLinks { get; init; }
}

public sealed record ProductMenuBannerLinkSnapshot(
    string Url = "",
    string OpenMode = ProductMenuBannerLinkOpenModes.Window);

public static class ProductMenuBannerLinkOpenModes
{
    public const string Window = "window";
    public const string InOrder = "in-order";
    public const string External = "external";

    public static IReadOnlyList<string> All { get; } = [Window, InOrder, External];

    /// <summary>
    /// Matches after trimming and ignoring case, so " In-Order " gives "in-order". Null, blank or
    /// unknown values give Window, so the result is always one of the values in All.
    /// </summary>
    public static string Normalize(string value) =>
        All.FirstOrDefault(mode => string.Equals(mode, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ??
        Window;

    public static string ToDisplayText(string value) => Normalize(value) switch
    {
        InOrder => "상품주문창 안에서 열기",
        External => "기본 브라우저로 열기",
        _ => "새 창으로 열기"
    };
}

public static class ProductMenuBannerLinkDefaults
{
    public const int MaxUrlLength = 2048;

    /// <summary>
    /// Null or blank input succeeds with an empty result, which means no link. Any other text must
    /// parse as an absolute http or https URI with a host and no user info, contain no backslash or
    /// control character, and be well-formed as typed. The stored value is AbsoluteUri, which can
    /// differ from the input, so the 2048 limit is checked again on it.
    /// </summary>
    public static bool TryNormalizeUrl(string value, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = string.Empty;
        var candidate = (value ?? string.Empty).Trim();
        if (candidate.Length == 0) return true;
        if (candidate.Length > MaxUrlLength ||
            candidate.Any(char.IsControl) ||
            candidate.Contains('\\') ||
            !Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !uri.IsWellFormedOriginalString())
        {
            error = "https:// 또는 http://로 시작하는 올바른 웹 주소를 입력해 주세요. 계정 정보가 포함된 주소는 사용할 수 없습니다.";
            return false;
        }
        normalized = uri.AbsoluteUri;
        if (normalized.Length > MaxUrlLength)
        {
            normalized = string.Empty;
            error = "웹 주소는 2,048자 이내로 입력해 주세요.";
            return false;
        }
        return true;
    }

    public static ProductMenuBannerLinkSnapshot Normalize(ProductMenuBannerLinkSnapshot link)
    {
        // The success flag is ignored: an invalid URL leaves url empty, so a bad link becomes no
        // link instead of an error. A null link gives an empty Window link.
        TryNormalizeUrl(link?.Url, out var url, out _);
        return new ProductMenuBannerLinkSnapshot(
            url,
            ProductMenuBannerLinkOpenModes.Normalize(link?.OpenMode));
    }

    /// <summary>
    /// Returns an empty Window link when index is negative or past either the slide count or the
    /// link count, so a short SlideLinks list leaves the trailing slides without links.
    /// </summary>
    public static ProductMenuBannerLinkSnapshot GetLink(ProductMenuBannerSnapshot banner, int index)
    {
        ProductMenuBannerLinkSnapshot raw =
            index >= 0 &&
            index < (banner?.Slides?.Count ?? 0) &&
            index < (banner?.SlideLinks?.Count ?? 0)
            ? banner!.SlideLinks[index]
            : null;
        return Normalize(raw);
    }
}

public static class ProductMenuBannerTransitions
{
    public const string None = "none";
    public const string Fade = "fade";
    public const string SlideLeft = "slide-left";
    public const string SlideRight = "slide-right";
    public const string SlideUp = "slide-up";
    public const string Zoom = "zoom";

    public static IReadOnlyList<string> All { get; } =
        [None, Fade, SlideLeft, SlideRight, SlideUp, Zoom];

    /// <summary>
    /// Uses the same trim-and-ignore-case matching as the open modes, with Fade as the fallback.
    /// </summary>
    public static string Normalize(string value) =>
        All.FirstOrDefault(transition => string.Equals(
            transition,
            value?.Trim(),
            StringComparison.OrdinalIgnoreCase)) ?? Fade;
}

public static class ProductMenuBannerDefaults
{
    public const int MaxSlides = 12;
    /// <summary>
    /// Limits the sum of decoded inline bytes over all slides of one banner.
    /// </summary>
    public const int MaxInlineBytes = 32 * 1024 * 1024;

    public static bool IsBanner(ProductMenuTileSnapshot tile) => tile.Banner is not null;

    public static ProductMenuBannerSnapshot? Normalize(ProductMenuBannerSnapshot banner)
    {
        var source = banner?.Slides;
        if (source is not { Count: > 0 })
        {
            return null;
        }

        var slides = new List<ProductThemeImageSnapshot>();
        long totalInlineBytes = 0;
        // Only the first MaxSlides slides are read; anything beyond, even a null entry, is dropped
        // without rejecting the banner.
        foreach (var slide in source.Take(MaxSlides))
        {
            if (slide is null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(slide.ImageBase64))
            {
                // 원시 16MB → Base64 약 22.3MB. 디코딩 전에 문자열 길이로 먼저 거르고,
                // 디코딩한 뒤에도 바이트 한도를 보장합니다.
                if (slide.ImageBase64.Length > 22_369_628)
                {
                    return null;
                }
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(slide.ImageBase64);
                }
                catch (FormatException)
                {
                    return null;
                }
                // Each decoded image must pass the raster check at 16 MiB with BMP refused, and
                // its detected type must be PNG, JPEG or GIF.
                if (!InputSecurity.TryValidateRasterImage(
                        bytes,
                        16 * 1024 * 1024,
                        allowBmp: false,
                        out var signedType,
                        out _) ||
                    signedType is not ("image/png" or "image/jpeg" or "image/gif"))
                {
                    return null;
                }
                // Example: three 12 MiB images each pass on their own, but the total reaches 36
                // MiB on the third and rejects the banner.
                totalInlineBytes += bytes.Length;
                if (totalInlineBytes > MaxInlineBytes)
                {
                    return null;
                }
            }

            var normalized = ProductCatalogDefaults.NormalizeMenuTileImage(slide);
            // The check runs on the normalizer's output, not the input; each slide must end with
            // either an image path or inline data.
            if (normalized.ContentType is not ("image/png" or "image/jpeg" or "image/gif") ||
                (string.IsNullOrWhiteSpace(normalized.ImagePath) &&
                 string.IsNullOrWhiteSpace(normalized.ImageBase64)))
            {
                return null;
            }

            slides.Add(normalized);
        }

        if (slides.Count == 0)
        {
            return null;
        }

        // SlideLinks stays null when none were given; otherwise it is cut or padded to one
        // normalized link per kept slide, with missing entries as empty links. The duration is
        // clamped, so -100 becomes 0 and 9000 becomes 5000. Any fit other than cover, ignoring
        // case, becomes contain.
        return banner with
        {
            Slides = slides,
            SlideLinks = banner.SlideLinks is null
                ? null
                : Enumerable.Range(0, slides.Count)
                    .Select(index =>
                        ProductMenuBannerLinkDefaults.Normalize(
                            index < banner.SlideLinks.Count ? banner.SlideLinks[index] : null))
                    .ToArray(),
            Transition = ProductMenuBannerTransitions.Normalize(banner.Transition),
            TransitionDurationMilliseconds = Math.Clamp(
                banner.TransitionDurationMilliseconds,
                0,
                5_000),
            ImageFit = string.Equals(
                banner.ImageFit,
                "cover",
                StringComparison.OrdinalIgnoreCase)
                ? "cover"
                : "contain"
        };
    }
}
