/*
 * Holds the results of registering a recipe from the counter and converts one catalog product
 * snapshot into a community recipe product. A registration ends as a success result, a conflict or
 * an error message, all wrapped in one outcome record. The mapper builds tags, option groups and
 * set components from the snapshot. Product ids are resolved against the supplied catalog to fill
 * in names, price additions and distributor details, and negative prices and quantities are
 * clamped.
 */
namespace ElbeDex;

public sealed record CounterRecipeRegisterResult(
    long RecipeId,
    int Revision,
    string WebPath,
    bool Created);

public sealed record CounterRecipeConflict(
    string Error,
    string Conflict,
    long RecipeId,
    string WebUpdatedAtUtc,
    int Revision = 0);

/// <summary>
/// All three fields are nullable, and nothing here enforces which one is set, so callers must check
/// each.
/// </summary>
public sealed record CounterRecipeRegisterOutcome(
    CounterRecipeRegisterResult? Result,
    CounterRecipeConflict? Conflict,
    string? Error);

/// <summary>
/// 카운터의 상품 카탈로그를 레시피 제품 형식으로 변환한다.
/// </summary>
public static class CounterRecipeMapping
{
    /// <summary>
    /// A cid: URI that points at an attached part by its content ID, used as ImageUrl only when
    /// hasPhoto is true.
    /// </summary>
    public const string ProductPhotoCid = "cid:photo";

    public static CommunityRecipeProduct ToRecipeProduct(
        ProductCatalogItemSnapshot product,
        IReadOnlyDictionary<string, ProductCatalogItemSnapshot> catalogById,
        bool hasPhoto)
    {
        // The flag tags come first in a fixed order, and feature tags follow.
        var tags = new List<string>();
        if (product.IsNew) tags.Add("NEW");
        if (product.IsBest) tags.Add("베스트");
        if (product.IsRecommended) tags.Add("추천");
        foreach (var raw in product.FeatureTags ?? Array.Empty<string>())
        {
            var trimmed = (raw ?? string.Empty).Trim();
            // Duplicates are compared case-insensitively, including against the flag tags. For
            // example, with IsNew set and feature tags "new", " Spicy " and "spicy", the result is
            // NEW, Spicy.
            if (trimmed.Length > 0
                && !tags.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                tags.Add(trimmed);
            }
        }

        // Returns null for a blank id or an id missing from the catalog, and trims the id before
        // the lookup.
        ProductCatalogItemSnapshot? Resolve(string? productId)
        {
            if (string.IsNullOrWhiteSpace(productId)
                || !catalogById.TryGetValue(productId.Trim(), out var match))
            {
                return null;
            }
            return match;
        }

        // The catalog price after discount, floored at zero, with a negative discount treated as
        // zero. For example, 1500 and 500 give 1000, and 1500 and 2000 give 0. An unresolved item
        // adds 0.
        int Addition(ProductCatalogItemSnapshot? item) =>
            item is null
                ? 0
                : Math.Max(0, item.SalePrice - Math.Max(0, item.DiscountPrice));

        // Option-kind products and products with the option menu off get no groups. Otherwise only
        // enabled groups are kept.
        var optionGroups = ProductCatalogProductKinds.IsOption(product.ProductKind)
            || !product.IsOptionMenuEnabled
            ? new List<CommunityRecipeOptionGroup>()
            : (product.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>())
                .Where(group => group.IsEnabled)
                .Select(group => new CommunityRecipeOptionGroup(
                    group.GroupName ?? string.Empty,
                    Math.Max(0, group.MinRequiredQuantity),
                    Math.Max(0, group.MaxSelectableQuantity),
                    (group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
                        .Select(item =>
                        {
                            // The item's own name wins, then the catalog name, then empty. The
                            // minimum is clamped to at least 0 and the maximum to at least 1.
                            var match = Resolve(item.ProductId);
                            return new CommunityRecipeOptionItem(
                                item.ProductName ?? match?.ProductName ?? string.Empty,
                                Addition(match),
                                Math.Max(0, item.MinRequiredQuantity),
                                Math.Max(1, item.MaxRequiredQuantity),
                                match?.DistributorName ?? string.Empty,
                                match?.DistributorSiteUrl ?? string.Empty);
                        })
                        .ToList()))
                .ToList();

        // These are built for every product, but they are kept only when the kind is a set.
        var setComponents = (product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>())
            .Select(component =>
            {
                var match = Resolve(component.ProductId);
                return new CommunityRecipeSetComponent(
                    component.ProductName ?? match?.ProductName ?? string.Empty,
                    Math.Max(1, component.Quantity),
                    Addition(match),
                    match?.DistributorName ?? string.Empty,
                    match?.DistributorSiteUrl ?? string.Empty);
            })
            .ToList();

        // IsOptionMenuEnabled reflects the groups that survived, not the source flag, so an
        // enabled menu whose groups are all disabled maps to false.
        return new CommunityRecipeProduct(
            ProductKind: string.IsNullOrWhiteSpace(product.ProductKind)
                ? "single"
                : product.ProductKind.Trim().ToLowerInvariant(),
            ProductName: (product.ProductName ?? string.Empty).Trim(),
            Category: (product.Category ?? string.Empty).Trim(),
            SalePrice: Math.Max(0, product.SalePrice),
            DiscountPrice: Math.Max(0, product.DiscountPrice),
            Description: product.Description ?? string.Empty,
            ImageUrl: hasPhoto ? ProductPhotoCid : string.Empty,
            FeatureTags: tags,
            IsOptionMenuEnabled: optionGroups.Count > 0,
            OptionGroups: optionGroups,
            SetComponents: ProductCatalogProductKinds.IsSet(product.ProductKind)
                ? setComponents
                : new List<CommunityRecipeSetComponent>(),
            DistributorName: (product.DistributorName ?? string.Empty).Trim(),
            DistributorSiteUrl: (product.DistributorSiteUrl ?? string.Empty).Trim());
    }
}
