/*
 * Builds per-product co-order recommendations from recent completed orders, and trims stored
 * recommendations to a given set of product ids. Aggregate maps order lines onto catalog ids,
 * counts how often each pair of products shares an order, and keeps the most frequent partners.
 * Normalize filters an existing list without recounting. Both drop products that are left with no
 * partners.
 */
namespace ElbeDex;

public sealed record ProductCoOrderRecommendationSnapshot(
    string ProductId,
    IReadOnlyList<string> ProductIds);

public static class ProductCoOrderRecommendationPolicy
{
    public const int MaxOrders = 5000;
    public const int MinimumCoOrders = 2;
    public const int MaxCandidates = 20;
    public const int MaxVisibleProducts = 5;
    public static readonly TimeSpan HistoryWindow = TimeSpan.FromDays(90);

    public static IReadOnlyList<ProductCoOrderRecommendationSnapshot> Aggregate(
        IEnumerable<ProductOrderRecordSnapshot> orders,
        IEnumerable<ProductCatalogItemSnapshot> products,
        DateTime nowUtc)
    {
        // Maps any casing of a catalog id to the catalog's own spelling, so lines written in
        // another casing count under one key. Option products, blank ids and ids past the first
        // 2000 distinct ones are left out, and order lines for them are ignored.
        var ids = products
            .Where(product => !ProductCatalogProductKinds.IsOption(product.ProductKind)
                && !string.IsNullOrWhiteSpace(product.ProductId))
            .DistinctBy(product => product.ProductId, StringComparer.OrdinalIgnoreCase)
            .Take(2000)
            .ToDictionary(product => product.ProductId, product => product.ProductId, StringComparer.OrdinalIgnoreCase);
        var cutoff = nowUtc - HistoryWindow;
        var counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        // Order ids already counted, so an order whose id repeats is counted only once.
        var seenOrders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Keeps completed product orders dated from HistoryWindow before nowUtc up to nowUtc that
        // have no cancellation time or type, newest first. An unparseable date becomes
        // DateTime.MinValue and so falls outside the window.
        var completedOrders = orders
            .Where(order => order is not null)
            .Select(order => (Order: order, OrderedAt: ParseUtc(order.OrderedAtUtc)))
            .Where(entry => entry.OrderedAt >= cutoff
                && entry.OrderedAt <= nowUtc
                && string.Equals(entry.Order.Status?.Trim(), "completed", StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Order.OrderKind?.Trim(), "product", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(entry.Order.CanceledAtUtc)
                && string.IsNullOrWhiteSpace(entry.Order.CancellationType))
            .OrderByDescending(entry => entry.OrderedAt)
            .Take(MaxOrders);

        foreach (var entry in completedOrders)
        {
            var order = entry.Order;
            if (string.IsNullOrWhiteSpace(order.OrderId) || !seenOrders.Add(order.OrderId)) continue;
            // Distinct catalog ids from the first 100 lines that have a positive quantity; several
            // lines of one product in an order count once.
            var productIds = (order.Items ?? Array.Empty<ProductOrderLineSnapshot>())
                .Take(100)
                .Where(item => item is not null && item.Quantity > 0)
                .Select(item => ids.TryGetValue(item.ProductId ?? "", out var id) ? id : null)
                .Where(id => id is not null)
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Counts each pair in both directions: an order with A, B and C adds one to A with B,
            // A with C, B with A, B with C, C with A and C with B.
            foreach (var current in productIds)
            {
                if (!counts.TryGetValue(current, out var related))
                    counts[current] = related = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var other in productIds)
                {
                    if (string.Equals(current, other, StringComparison.OrdinalIgnoreCase)) continue;
                    related[other] = related.GetValueOrDefault(other) + 1;
                }
            }
        }

        // Products are sorted by id, and each keeps partners with at least MinimumCoOrders shared
        // orders, highest count first, ties by id, at most MaxCandidates. If A shared 3 orders
        // with B, 2 with C and 1 with D, A lists B then C.
        return counts
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new ProductCoOrderRecommendationSnapshot(
                pair.Key,
                pair.Value
                    .Where(candidate => candidate.Value >= MinimumCoOrders)
                    .OrderByDescending(candidate => candidate.Value)
                    .ThenBy(candidate => candidate.Key, StringComparer.OrdinalIgnoreCase)
                    .Take(MaxCandidates)
                    .Select(candidate => candidate.Key)
                    .ToList()))
            .Where(item => item.ProductIds.Count > 0)
            .ToList();
    }

    public static IReadOnlyList<ProductCoOrderRecommendationSnapshot> Normalize(
        IEnumerable<ProductCoOrderRecommendationSnapshot> recommendations,
        ISet<string> completedProductIds)
    {
        // Null input returns null rather than an empty list.
        if (recommendations is null) return null;
        // Membership tests use completedProductIds' own comparer. The first entry for each product
        // id wins, and a partner equal to its own product, ignoring case, is removed.
        return recommendations
            .Where(item => item is not null && completedProductIds.Contains(item.ProductId))
            .DistinctBy(item => item.ProductId, StringComparer.OrdinalIgnoreCase)
            .Take(2000)
            .Select(item => new ProductCoOrderRecommendationSnapshot(
                item.ProductId,
                (item.ProductIds ?? Array.Empty<string>())
                    .Where(id => completedProductIds.Contains(id)
                        && !string.Equals(id, item.ProductId, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxCandidates)
                    .ToList()))
            .Where(item => item.ProductIds.Count > 0)
            .ToList();
    }

    /// <summary>
    /// A date without an offset is read as UTC, and a failed parse maps to DateTime.MinValue.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : DateTime.MinValue;
}
