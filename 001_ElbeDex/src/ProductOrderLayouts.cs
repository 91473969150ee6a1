/*
 * Normalizes order-screen layout keys and derives everything else from the normalized key. Every
 * public method calls Normalize first, so casing, padding and unknown values are handled the same
 * way across them. ResolveImageLayout collapses variants onto a base layout. The Is* predicates
 * group keys into toolbar, autumn, chuseok, seasonal and QuameLia families, and these families
 * overlap: quamelia-autumn-header is toolbar, autumn, seasonal and QuameLia at once.
 */
namespace ElbeDex;

/// <summary>
/// Closed set of order-screen layout keys. Stored values are always passed through Normalize, so
/// any unknown or legacy key renders as QuameLia.
/// </summary>
public static class ProductOrderLayouts
{
    public const string QuameLia = "quamelia";
    public const string QuameLiaToolbar = "quamelia-toolbar";
    public const string QuameLiaAutumn = "quamelia-autumn";
    public const string QuameLiaAutumnHeader = "quamelia-autumn-header";
    public const string QuameLiaChuseok = "quamelia-chuseok";
    public const string QuameLiaChuseokHeader = "quamelia-chuseok-header";
    public const string Compact = "compact";
    public const string PremiumDark = "premium-dark";
    public const string PremiumDarkToolbar = "premium-dark-toolbar";
    public const string PremiumCafe = "premium-cafe";
    public const string PremiumCafeToolbar = "premium-cafe-toolbar";
    public const string OrangePromo = "orange-promo";
    public const string OrangePromoToolbar = "orange-promo-toolbar";
    public const string BestTop3Banner = "best-top3-banner";
    public const string CategoryShelf = "category-shelf";

    /// <summary>
    /// Case- and whitespace-insensitive; null, empty or unknown input yields QuameLia.
    /// BestTop3Banner is accepted but mapped to QuameLia, so it never survives normalization.
    /// </summary>
    public static string Normalize(string? layout)
    {
        // The base QuameLia key has no arm of its own and reaches QuameLia through the discard
        // arm, like any unknown text.
        return (layout ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            QuameLiaToolbar => QuameLiaToolbar,
            QuameLiaAutumn => QuameLiaAutumn,
            QuameLiaAutumnHeader => QuameLiaAutumnHeader,
            QuameLiaChuseok => QuameLiaChuseok,
            QuameLiaChuseokHeader => QuameLiaChuseokHeader,
            Compact => Compact,
            PremiumDark => PremiumDark,
            PremiumDarkToolbar => PremiumDarkToolbar,
            PremiumCafe => PremiumCafe,
            PremiumCafeToolbar => PremiumCafeToolbar,
            OrangePromo => OrangePromo,
            OrangePromoToolbar => OrangePromoToolbar,
            BestTop3Banner => QuameLia,
            CategoryShelf => CategoryShelf,
            _ => QuameLia
        };
    }

    /// <summary>
    /// Toolbar variants map to their plain counterpart, and all QuameLia variants, seasonal ones
    /// included, map to the base QuameLia. For example, " Premium-Cafe-Toolbar " gives premium-cafe
    /// and quamelia-chuseok-header gives quamelia. Compact, CategoryShelf and the base keys come
    /// back unchanged.
    /// </summary>
    public static string ResolveImageLayout(string? layout)
    {
        var normalized = Normalize(layout);
        return normalized switch
        {
            QuameLiaToolbar or QuameLiaChuseok or QuameLiaAutumn or QuameLiaAutumnHeader or QuameLiaChuseokHeader => QuameLia,
            PremiumDarkToolbar => PremiumDark,
            PremiumCafeToolbar => PremiumCafe,
            OrangePromoToolbar => OrangePromo,
            _ => normalized
        };
    }

    /// <summary>
    /// Header variants of the seasonal layouts count as toolbar layouts. Their plain seasonal
    /// forms, Compact, CategoryShelf and the base keys do not.
    /// </summary>
    public static bool IsToolbarLayout(string? layout)
    {
        var normalized = Normalize(layout);
        return normalized is QuameLiaToolbar or QuameLiaAutumnHeader or QuameLiaChuseokHeader
            or PremiumDarkToolbar or PremiumCafeToolbar or OrangePromoToolbar;
    }

    /// <summary>
    /// Covers both the plain and header autumn variants; the chuseok pair is checked separately by
    /// IsChuseokLayout.
    /// </summary>
    public static bool IsAutumnLayout(string? layout)
    {
        var normalized = Normalize(layout);
        return normalized is QuameLiaAutumn or QuameLiaAutumnHeader;
    }

    public static bool IsChuseokLayout(string? layout)
    {
        var normalized = Normalize(layout);
        return normalized is QuameLiaChuseok or QuameLiaChuseokHeader;
    }

    /// <summary>
    /// Each predicate normalizes the input again, and the result is true for exactly the four
    /// autumn and chuseok keys.
    /// </summary>
    public static bool IsSeasonalLayout(string? layout)
    {
        return IsAutumnLayout(layout)
               || IsChuseokLayout(layout);
    }

    /// <summary>
    /// True for the base key too, and therefore also for null, unknown and "best-top3-banner"
    /// input, since Normalize sends these to QuameLia.
    /// </summary>
    public static bool IsQuameLiaLayout(string? layout)
    {
        var normalized = Normalize(layout);
        return normalized is QuameLia or QuameLiaToolbar
            or QuameLiaAutumn or QuameLiaAutumnHeader
            or QuameLiaChuseok or QuameLiaChuseokHeader;
    }

    /// <summary>
    /// Labels are chosen from the normalized key, so null, unknown input, the base key and
    /// best-top3-banner all get the fallback label.
    /// </summary>
    public static string ToDisplayName(string? layout)
    {
        return Normalize(layout) switch
        {
            QuameLiaToolbar => "앤플레이아웃(툴바)",
            QuameLiaAutumn => "엔플에 가을이 (기본)",
            QuameLiaAutumnHeader => "엔플에 가을이 (헤더)",
            QuameLiaChuseok => "엔플에 추석이 (기본)",
            QuameLiaChuseokHeader => "엔플에 추석이 (헤더)",
            PremiumDark => "프리미엄 다크 레이아웃",
            PremiumDarkToolbar => "프리미엄 다크 레이아웃(툴바)",
            PremiumCafe => "프리미엄 카페 레이아웃",
            PremiumCafeToolbar => "프리미엄 카페 레이아웃(툴바)",
            OrangePromo => "오렌지 프로모션 레이아웃",
            OrangePromoToolbar => "오렌지 프로모션 레이아웃(툴바)",
            BestTop3Banner => "베스트메뉴 TOP3 배너 레이아웃",
            CategoryShelf => "분류별 진열형 레이아웃",
            Compact => "컴팩트 레이아웃",
            _ => "엔플레이아웃"
        };
    }
}
