/*
 * Orders product lists and menu layouts by sales, recommendation or click metrics taken from
 * per-product stat snapshots. Sort mode strings are normalized first, so any unknown, blank or
 * null mode falls back to manual, and manual mode keeps the input order. CreateStatMap builds the
 * lookup that Sort and SortLayouts read, keyed by trimmed product id without regard to case. Sort
 * finds each item's metric through TryGetStat and ResolveMetric. ToRankedStats separately replaces
 * raw counts with dense ranks for each metric.
 */
namespace ElbeDex;

public static class ProductMenuSortModes
{
    public const string Manual = "manual";
    public const string SalesDesc = "sales-desc";
    public const string SalesAsc = "sales-asc";
    public const string RecommendDesc = "recommend-desc";
    public const string RecommendAsc = "recommend-asc";
    public const string ClickDesc = "click-desc";
    public const string ClickAsc = "click-asc";
    public const string SalesMonth = "sales-month";
    public const string SalesWeek = "sales-week";
    public const string SalesDay = "sales-day";

    /// <summary>
    /// Every recognized mode. Normalize accepts only these values, and CustomerSelectable keeps
    /// this order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        SalesDesc, SalesAsc,
        RecommendDesc, RecommendAsc,
        ClickDesc, ClickAsc,
        SalesMonth, SalesWeek, SalesDay,
        Manual
    };

    /// <summary>
    /// Every mode except manual, in the order of All. Static initializers run in textual order, so
    /// All is already set when this runs.
    /// </summary>
    public static readonly IReadOnlyList<string> CustomerSelectable = All
        .Where(mode => !IsManual(mode))
        .ToList();

    /// <summary>
    /// Trims and lower-cases the input, so " Sales-Desc " becomes "sales-desc". Anything not in
    /// All, including null or empty, becomes Manual.
    /// </summary>
    public static string Normalize(string mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return All.Contains(normalized) ? normalized : Manual;
    }

    /// <summary>
    /// Normalizes before comparing, so unknown modes also count as manual.
    /// </summary>
    public static bool IsManual(string mode) =>
        string.Equals(Normalize(mode), Manual, StringComparison.Ordinal);

    /// <summary>
    /// Unknown modes fall through to the manual label because Normalize has already mapped them to
    /// Manual.
    /// </summary>
    public static string GetDisplayName(string mode) =>
        Normalize(mode) switch
        {
            SalesDesc => "판매량 많은 순",
            SalesAsc => "판매량 적은 순",
            RecommendDesc => "추천 많은 순",
            RecommendAsc => "추천 적은 순",
            ClickDesc => "클릭 많은 순",
            ClickAsc => "클릭 적은 순",
            SalesMonth => "이달의 판매 순",
            SalesWeek => "금주의 판매 순",
            SalesDay => "일일 판매 순",
            _ => "수동"
        };

    /// <summary>
    /// Only the three ascending total-count modes return true. The month, week and day modes sort
    /// largest first.
    /// </summary>
    public static bool IsAscending(string mode)
    {
        var normalized = Normalize(mode);
        return normalized == SalesAsc || normalized == RecommendAsc || normalized == ClickAsc;
    }
}

/// <summary>
/// Per-product counters. ToRankedStats fills the same shape with dense ranks instead of counts.
/// </summary>
public sealed record ProductStatSnapshot(
    string ProductId,
    long SalesQuantity = 0,
    long MonthSalesQuantity = 0,
    long WeekSalesQuantity = 0,
    long DaySalesQuantity = 0,
    long RecommendCount = 0,
    long ClickCount = 0);

public sealed record ProductClickRequest(string ProductId);

public static class ProductMenuSorting
{
    /// <summary>
    /// Ids are trimmed and compared without regard to case, and when two stats share an id the
    /// later one wins. Null entries and blank ids are skipped, and a null sequence yields an empty
    /// map.
    /// </summary>
    public static IReadOnlyDictionary<string, ProductStatSnapshot> CreateStatMap(
        IEnumerable<ProductStatSnapshot>? stats)
    {
        var result = new Dictionary<string, ProductStatSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var stat in stats ?? Array.Empty<ProductStatSnapshot>())
        {
            var id = (stat?.ProductId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                result[id] = stat!;
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the counter that matches the mode. A null stat or manual mode gives 0, so products
    /// without stats sort as if they had no activity.
    /// </summary>
    public static long ResolveMetric(ProductStatSnapshot? stat, string mode)
    {
        if (stat is null)
        {
            return 0;
        }

        return ProductMenuSortModes.Normalize(mode) switch
        {
            ProductMenuSortModes.SalesDesc or ProductMenuSortModes.SalesAsc => stat.SalesQuantity,
            ProductMenuSortModes.RecommendDesc or ProductMenuSortModes.RecommendAsc => stat.RecommendCount,
            ProductMenuSortModes.ClickDesc or ProductMenuSortModes.ClickAsc => stat.ClickCount,
            ProductMenuSortModes.SalesMonth => stat.MonthSalesQuantity,
            ProductMenuSortModes.SalesWeek => stat.WeekSalesQuantity,
            ProductMenuSortModes.SalesDay => stat.DaySalesQuantity,
            _ => 0
        };
    }

    /// <summary>
    /// The input is always copied into a new list, which manual mode returns unchanged. Descending
    /// modes negate the metric so that one ascending OrderBy serves both directions. The original
    /// index breaks ties, so equal metrics keep their input order. Example: metrics A=3, B=7, C=3
    /// in sales-desc sort as B, A, C.
    /// </summary>
    public static List<T> Sort<T>(
        IEnumerable<T> items,
        Func<T, string> identitySelector,
        string mode,
        IReadOnlyDictionary<string, ProductStatSnapshot> stats)
    {
        var source = items.ToList();
        var normalizedMode = ProductMenuSortModes.Normalize(mode);
        if (ProductMenuSortModes.IsManual(normalizedMode))
        {
            return source;
        }

        var ascending = ProductMenuSortModes.IsAscending(normalizedMode);
        return source
            .Select((item, index) =>
            {
                var identity = identitySelector(item);
                var stat = TryGetStat(stats, identity);
                var metric = ResolveMetric(stat, normalizedMode);
                return new { Item = item, Index = index, Metric = metric };
            })
            .OrderBy(entry => ascending ? entry.Metric : -entry.Metric)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Item)
            .ToList();
    }

    /// <summary>
    /// Null layouts or manual mode return the same list instance. Otherwise each layout is copied
    /// with its ProductIds replaced by their sorted order, and null ProductIds become an empty
    /// list. Each product id serves as its own identity.
    /// </summary>
    public static IReadOnlyList<ProductMenuLayoutSnapshot>? SortLayouts(
        IReadOnlyList<ProductMenuLayoutSnapshot>? layouts,
        string mode,
        IReadOnlyDictionary<string, ProductStatSnapshot> stats)
    {
        if (layouts is null || ProductMenuSortModes.IsManual(mode))
        {
            return layouts;
        }

        return layouts
            .Select(layout => layout with
            {
                ProductIds = Sort(
                    layout.ProductIds ?? Array.Empty<string>(),
                    id => id,
                    mode,
                    stats)
            })
            .ToList();
    }

    /// <summary>
    /// 각 원천 지표를 값이 작을수록 낮은 밀집 순위로 변환합니다. 0 이하의 값은 순위 0이 됩니다.
    /// </summary>
    public static IReadOnlyList<ProductStatSnapshot> ToRankedStats(
        IReadOnlyList<ProductStatSnapshot> stats)
    {
        if (stats is null || stats.Count == 0)
        {
            return stats!;
        }

        // Each metric gets its own rank table built from all snapshots, so ranks are relative to
        // the other products in this list. Example: sales of 5, 0, 5 and 12 map to ranks 1, 0, 1
        // and 2.
        var sales = Rank(stat => stat.SalesQuantity);
        var month = Rank(stat => stat.MonthSalesQuantity);
        var week = Rank(stat => stat.WeekSalesQuantity);
        var day = Rank(stat => stat.DaySalesQuantity);
        var recommend = Rank(stat => stat.RecommendCount);
        var click = Rank(stat => stat.ClickCount);

        // 음수는 모두 0으로 본다.
        return stats
            .Select(stat => new ProductStatSnapshot(
                stat.ProductId,
                sales[Math.Max(0, stat.SalesQuantity)],
                month[Math.Max(0, stat.MonthSalesQuantity)],
                week[Math.Max(0, stat.WeekSalesQuantity)],
                day[Math.Max(0, stat.DaySalesQuantity)],
                recommend[Math.Max(0, stat.RecommendCount)],
                click[Math.Max(0, stat.ClickCount)]))
            .ToList();

        // Gives each distinct positive value its position in ascending order, starting at 1, and
        // presets 0 to rank 0. Non-positive values get no entries, which is why the caller clamps
        // negatives to 0 before the lookup.
        Dictionary<long, long> Rank(Func<ProductStatSnapshot, long> selector)
        {
            var result = new Dictionary<long, long> { [0] = 0 };
            long currentRank = 1;
            foreach (var value in stats
                         .Select(selector)
                         .Where(value => value > 0)
                         .Distinct()
                         .OrderBy(value => value))
            {
                // 서로 다른 값마다 1부터 차례로 순위를 매긴다(밀집 순위).
                result[value] = currentRank++;
            }

            return result;
        }
    }

    /// <summary>
    /// Blank or null identities return null without touching the map. Otherwise the map's own
    /// comparer decides how case is matched.
    /// </summary>
    private static ProductStatSnapshot? TryGetStat(
        IReadOnlyDictionary<string, ProductStatSnapshot> stats,
        string? identity)
    {
        var key = (identity ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(key) ? null : stats.TryGetValue(key, out var stat) ? stat : null;
    }
}
