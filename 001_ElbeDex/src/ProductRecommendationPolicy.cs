namespace ElbeDex;

/// <summary>
/// "Recommended with this product" groups of a catalogue product.
/// </summary>
public static class ProductRecommendationPolicy
{
    public const int MaxGroups = 10;
    public const int MaxProductsPerGroup = 30;

    /// <summary>
    /// Drops null groups and repeated group ids (the first wins, ignoring case), gives a blank id a
    /// new one, trims the name, and keeps only product ids that are in validProductIds and are not
    /// the product itself, each once, in their order.
    /// </summary>
    public static IReadOnlyList<ProductRecommendationGroupSnapshot> NormalizeGroups(
        IReadOnlyList<ProductRecommendationGroupSnapshot>? groups,
        string productId,
        IReadOnlySet<string> validProductIds)
    {
        var seenGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ProductRecommendationGroupSnapshot>();
        foreach (var group in groups ?? [])
        {
            if (group is null || result.Count >= MaxGroups)
            {
                continue;
            }

            var groupId = InputSecurity.NormalizeIdentifier(group.GroupId, 80, Guid.NewGuid().ToString("N"));
            if (!seenGroupIds.Add(groupId))
            {
                continue;
            }

            var productIds = (group.ProductIds ?? [])
                .Select(id => InputSecurity.NormalizeIdentifier(id, 80, string.Empty))
                .Where(id => id.Length > 0
                    && validProductIds.Contains(id)
                    && !string.Equals(id, productId, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxProductsPerGroup)
                .ToList();
            result.Add(new ProductRecommendationGroupSnapshot(
                groupId,
                InputSecurity.NormalizePlainText(group.GroupName, 60, allowLineBreaks: false),
                productIds));
        }

        return result;
    }
}
