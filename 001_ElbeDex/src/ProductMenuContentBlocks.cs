/*
 * Resolves the content blocks of the product menu screen and their order. NormalizeKey folds
 * aliases into three keys, and every other method goes through it, so casing, padding and aliases
 * behave the same everywhere. Normalize turns a stored order into a duplicate-free list that
 * always holds exactly those three keys, and ResolveIndex finds a block's position in that list.
 * Best-top-3 aliases normalize to an empty key, so they are dropped the same way as unknown input.
 */
namespace ElbeDex;

public static class ProductMenuContentBlocks
{
    public const string SlideProducts = "slide-products";
    public const string BestTop3 = "best-top3";
    public const string SetRecommendation = "set-recommendation";
    public const string ProductList = "product-list";

    private static readonly IReadOnlyList<string> DefaultContentOrder = new[]
    {
        SlideProducts,
        SetRecommendation,
        ProductList
    };

    public static IReadOnlyList<string> DefaultOrder => DefaultContentOrder;

    /// <summary>
    /// Input order wins, and any missing defaults are then appended in default order. For example,
    /// ["products", "slide", "best"] gives product-list, slide-products, then set-recommendation,
    /// with "best" dropped.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? blocks)
    {
        var normalized = new List<string>();
        foreach (var block in blocks ?? Array.Empty<string>())
        {
            var key = NormalizeKey(block);
            if (!string.IsNullOrWhiteSpace(key) && !normalized.Contains(key, StringComparer.OrdinalIgnoreCase))
                normalized.Add(key);
        }

        foreach (var item in DefaultOrder)
        {
            if (!normalized.Contains(item, StringComparer.OrdinalIgnoreCase))
                normalized.Add(item);
        }

        return normalized;
    }

    public static int ResolveIndex(IEnumerable<string>? blocks, string block)
    {
        var normalizedBlock = NormalizeKey(block);
        var normalized = Normalize(blocks);
        var index = normalized.Select((item, itemIndex) => new { item, itemIndex })
            .FirstOrDefault(item => string.Equals(item.item, normalizedBlock, StringComparison.OrdinalIgnoreCase))
            ?.itemIndex;
        // An unrecognized block has no match, so it gets the list's Count. That is 3, because
        // Normalize always yields the three keys.
        return Math.Max(0, index ?? normalized.Count);
    }

    public static string ToDisplayName(string? block)
    {
        return NormalizeKey(block) switch
        {
            SlideProducts => "슬라이드상품",
            SetRecommendation => "세트추천메뉴",
            ProductList => "기본메뉴리스트",
            _ => "메뉴영역"
        };
    }

    public static string ToDescription(string? block)
    {
        return NormalizeKey(block) switch
        {
            SlideProducts => "선택 메뉴 상단의 슬라이드 상품 배너 영역",
            SetRecommendation => "세트상품 추천 카드 영역",
            ProductList => "메뉴 버튼과 기본 상품 카드 리스트 영역",
            _ => string.Empty
        };
    }

    public static string NormalizeKey(string? block)
    {
        return (block ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            SlideProducts or "slide" or "slides" => SlideProducts,
            "best-top3-menu" or BestTop3 or "best" => string.Empty,
            SetRecommendation or "set" or "set-recommendations" => SetRecommendation,
            ProductList or "products" or "default-products" => ProductList,
            _ => string.Empty
        };
    }
}
