namespace ElbeDex;

public static class ProductCatalogPricing
{
    /// <summary>
    /// The first product of the category (ignoring case) sold at the price (sale price less
    /// discount) that grants the given time. matchedQuery names the match ("category|price|minutes")
    /// and is null when nothing matches.
    /// </summary>
    public static ProductCatalogItemSnapshot? FindMatchingProductByPricing(
        this ProductCatalogSnapshot catalog,
        string category,
        int price,
        int minutes,
        out string? matchedQuery)
    {
        var product = (catalog?.Products ?? [])
            .FirstOrDefault(item => item is not null
                && string.Equals((item.Category ?? string.Empty).Trim(), (category ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && Math.Max(0, item.SalePrice - Math.Max(0, item.DiscountPrice)) == price
                && item.IsPurchaseBonusTimeEnabled
                && item.PurchaseBonusTimeMinutes == minutes);
        matchedQuery = product is null
            ? null
            : string.Join("|", category, price.ToString(CultureInfo.InvariantCulture), minutes.ToString(CultureInfo.InvariantCulture));
        return product;
    }
}
