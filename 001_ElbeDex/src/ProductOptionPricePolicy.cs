/*
 * Prices an option product as its sale price less its own discount, then less the single largest
 * discount among the enabled option rules on the parent that match it. The result never goes below
 * zero.
 */
using System;
using System.Linq;

namespace ElbeDex;

public static class ProductOptionPricePolicy
{
    public static int ResolveUnitPrice(int productPrice, int discountAmount) =>
        Math.Max(0, Math.Max(0, productPrice) - Math.Max(0, discountAmount));

    public static int ResolveUnitPrice(ProductCatalogItemSnapshot? parent, ProductCatalogItemSnapshot option)
    {
        // The long arithmetic stops the subtraction from overflowing before the result is clamped
        // into 0..int.MaxValue.
        var baseUnit = (int)Math.Clamp(
            (long)option.SalePrice - Math.Max(0, option.DiscountPrice),
            0L,
            int.MaxValue);
        // Only the best matching rule applies, not a sum. With base 4500 and matching rules of 300
        // and 800, the price is 3700. A missing parent, a disabled option menu or no match gives
        // no discount.
        var optionDiscount = parent?.IsOptionMenuEnabled == true
            ? (parent.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>())
                .Where(group => group.IsEnabled)
                .SelectMany(group => group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
                .Where(rule => Matches(rule, option))
                .Select(rule => Math.Max(0, rule.DiscountAmount))
                .DefaultIfEmpty(0)
                .Max()
            : 0;
        return ResolveUnitPrice(baseUnit, optionDiscount);
    }

    private static bool Matches(ProductOptionItemSnapshot rule, ProductCatalogItemSnapshot product)
    {
        var ruleProductId = (rule.ProductId ?? "").Trim();
        // A rule without an id matches by its trimmed name only, and the product's name is
        // compared untrimmed.
        if (ruleProductId.Length == 0)
            return !string.IsNullOrWhiteSpace(rule.ProductName)
                && string.Equals(rule.ProductName.Trim(), product.ProductName, StringComparison.OrdinalIgnoreCase);
        return string.Equals(ruleProductId, product.ProductId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ruleProductId, product.Barcode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ruleProductId, product.ProductName, StringComparison.OrdinalIgnoreCase);
    }
}
