/*
 * Builds per-product sales, recommendation and click statistics from order records, a product
 * catalog and a map of click counts. Aggregate resolves each order line and review to a catalog id
 * and adds to five counters per product. It then hands the results to WithClicks, which merges in
 * click counts and emits snapshots in catalog order. Only completed, uncancelled product orders
 * contribute, and line quantities count only within the sales window measured back from today's
 * midnight. The output contains only products with order activity or a positive click total.
 */
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// 주문 기록과 클릭 수로 상품 판매/추천/클릭 통계를 만든다.
/// 완료된 상품 주문만 반영한다.
/// </summary>
public static class ProductStatsAggregator
{
    /// <summary>추천 효과 집계는 별점 4점 이상 후기만 인정한다.</summary>
    public const int RecommendMinimumRating = 4;

    /// <summary>판매량 비교 기간: 최근 365일(주문 시점 기준).</summary>
    public static readonly TimeSpan SalesWindow = TimeSpan.FromDays(365);

    public static IReadOnlyList<ProductStatSnapshot> Aggregate(
        IEnumerable<ProductOrderRecordSnapshot> orders,
        IEnumerable<ProductCatalogItemSnapshot> products,
        IReadOnlyDictionary<string, long> clickCounts,
        DateTime nowLocal)
    {
        // The catalog lookups are built once. productIds keeps the first occurrence of each id in
        // catalog order, and that order fixes the output order.
        var (identityToProductId, nameToProductId, productIds) = BuildProductLookup(products);

        var today = nowLocal.Date;
        // Steps back to Monday: (DayOfWeek + 6) % 7 is the number of days since Monday. A
        // Wednesday (3) goes back 2 days, and a Sunday (0) goes back 6.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // The cutoff is 365 days before today's midnight, not before the current time.
        var salesCutoff = today - SalesWindow;
        // Each product's counters are [0] all sales in the window, [1] this month, [2] this week,
        // [3] today, and [4] qualifying reviews.
        var sums = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var order in orders)
        {
            if (order is null || !IsCompletedProductSale(order))
            {
                continue;
            }

            // Unparsable timestamps become DateTime.MinValue, which falls before the cutoff. Such
            // orders add no sales, but their reviews still count.
            var orderedAt = ParseLocal(order.OrderedAtUtc);
            var salesInRange = orderedAt >= salesCutoff;
            foreach (var line in order.Items ?? Array.Empty<ProductOrderLineSnapshot>())
            {
                if (line is null || line.Quantity <= 0)
                {
                    continue;
                }

                var productId = ResolveProductId(line.ProductId, line.ProductName, identityToProductId, nameToProductId);
                if (productId is null)
                {
                    continue;
                }

                // An order must be within the 365-day window to add to any sales counter. Each
                // narrower counter then compares against its own start date.
                if (salesInRange)
                {
                    var sum = GetOrCreate(productId, sums);
                    sum[0] += line.Quantity;
                    if (orderedAt >= monthStart) sum[1] += line.Quantity;
                    if (orderedAt >= weekStart) sum[2] += line.Quantity;
                    if (orderedAt >= today) sum[3] += line.Quantity;
                }
            }

            // Reviews are not filtered by date. Each review rated at least RecommendMinimumRating
            // adds one to the recommend counter.
            foreach (var review in order.Reviews ?? Array.Empty<ProductReviewSnapshot>())
            {
                if (review is null || review.Rating < RecommendMinimumRating)
                {
                    continue;
                }

                var productId = ResolveProductId(review.ProductId, review.ProductName, identityToProductId, nameToProductId);
                if (productId is not null)
                {
                    GetOrCreate(productId, sums)[4]++;
                }
            }
        }

        var orderStats = new List<ProductStatSnapshot>();
        // Walking productIds instead of sums puts the results in catalog order and keeps the
        // catalog's id casing.
        foreach (var productId in productIds)
        {
            if (sums.TryGetValue(productId, out var sum))
            {
                orderStats.Add(new ProductStatSnapshot(
                    productId, sum[0], sum[1], sum[2], sum[3], sum[4], ClickCount: 0));
            }
        }

        // ClickCount is 0 above, and WithClicks replaces it with the merged click total.
        return WithClicks(orderStats, productIds, clickCounts);
    }

    /// <summary>
    /// 카탈로그 상품 순서대로 주문 통계와 클릭 수를 결합한다.
    /// 클릭만 있는 상품도 포함한다.
    /// </summary>
    public static IReadOnlyList<ProductStatSnapshot> WithClicks(
        IEnumerable<ProductStatSnapshot> orderStats,
        IEnumerable<ProductCatalogItemSnapshot> products,
        IReadOnlyDictionary<string, long> clickCounts)
    {
        // Removes duplicate catalog ids the same way BuildProductLookup does: ids are trimmed and
        // compared without regard to case, the first occurrence is kept, and blank ids are
        // dropped.
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            var id = (product?.ProductId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
            {
                ids.Add(id);
            }
        }

        return WithClicks(orderStats, ids, clickCounts);
    }

    /// <summary>
    /// Looks up order stats by trimmed id without regard to case. Click keys are trimmed, keys that
    /// differ only by case or spacing are merged, and negative counts count as 0. Example: clicks
    /// {"a1": 4, " A1 ": -2, "A1": 3} give 7 for product A1.
    /// </summary>
    private static IReadOnlyList<ProductStatSnapshot> WithClicks(
        IEnumerable<ProductStatSnapshot> orderStats,
        IReadOnlyList<string> catalogProductIds,
        IReadOnlyDictionary<string, long> clickCounts)
    {
        var statMap = ProductMenuSorting.CreateStatMap(orderStats);
        var clicks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in clickCounts ?? new Dictionary<string, long>())
        {
            var id = (entry.Key ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                clicks[id] = clicks.GetValueOrDefault(id) + Math.Max(0, entry.Value);
            }
        }

        var result = new List<ProductStatSnapshot>();
        foreach (var productId in catalogProductIds)
        {
            statMap.TryGetValue(productId, out var order);
            var click = clicks.GetValueOrDefault(productId);
            // A catalog product is omitted unless it has order stats or a positive click total.
            if (order is not null || click != 0)
            {
                // Products with clicks but no order stats start from an all-zero snapshot. The id
                // is reset to the catalog's casing.
                result.Add((order ?? new ProductStatSnapshot(productId)) with
                {
                    ProductId = productId,
                    ClickCount = click,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// A missing OrderKind counts as a product order. Status must equal "completed", ignoring case
    /// and surrounding spaces, and any non-blank CancellationType excludes the order.
    /// </summary>
    private static bool IsCompletedProductSale(ProductOrderRecordSnapshot order) =>
        string.Equals((order.OrderKind ?? "product").Trim(), "product", StringComparison.OrdinalIgnoreCase)
        && string.Equals((order.Status ?? string.Empty).Trim(), "completed", StringComparison.OrdinalIgnoreCase)
        && string.IsNullOrWhiteSpace(order.CancellationType);

    /// <summary>
    /// Text with no offset or zone is taken as UTC, and text with one is converted to UTC first.
    /// Both are then shifted to the machine's local time, so they compare correctly with the local
    /// day boundaries.
    /// </summary>
    private static DateTime ParseLocal(string? utcText)
    {
        if (!DateTime.TryParse(utcText ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return DateTime.MinValue;
        }

        var utc = parsed.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : parsed.ToUniversalTime();
        return utc.ToLocalTime();
    }

    private static (
        Dictionary<string, string> identityToProductId,
        Dictionary<string, string> nameToProductId,
        List<string> productIds) BuildProductLookup(IEnumerable<ProductCatalogItemSnapshot> products)
    {
        // Duplicate ids after the first are skipped entirely, including their names. Each name
        // maps to the first product that used it.
        var identityToProductId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameToProductId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var productIds = new List<string>();
        foreach (var product in products)
        {
            var id = (product?.ProductId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(id) || identityToProductId.ContainsKey(id))
            {
                continue;
            }

            identityToProductId[id] = id;
            productIds.Add(id);

            var name = (product!.ProductName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(name) && !nameToProductId.ContainsKey(name))
            {
                nameToProductId[name] = id;
            }
        }

        return (identityToProductId, nameToProductId, productIds);
    }

    /// <summary>
    /// A matching catalog id wins. The name is checked only when the id is blank or unknown, and a
    /// null result means the caller drops the line or review.
    /// </summary>
    private static string? ResolveProductId(
        string? productId,
        string? productName,
        Dictionary<string, string> identityToProductId,
        Dictionary<string, string> nameToProductId)
    {
        var id = (productId ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(id) && identityToProductId.TryGetValue(id, out var resolved))
        {
            return resolved;
        }

        var name = (productName ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(name) ? null : nameToProductId.GetValueOrDefault(name);
    }

    /// <summary>
    /// Returns the stored array itself, so the caller's increments change the counters kept in
    /// sums.
    /// </summary>
    private static long[] GetOrCreate(string productId, Dictionary<string, long[]> sums)
    {
        if (!sums.TryGetValue(productId, out var items))
        {
            items = new long[5];
            sums[productId] = items;
        }

        return items;
    }
}
