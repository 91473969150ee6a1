/*
 * Turns normalized climate rules into display shapes: indoor rules become bands sorted by seats,
 * and outdoor rules become a grid of temperature by seats. Outdoor rectangles are accepted
 * greedily, largest first, and any that intersect an accepted one are set aside as legacy. The
 * accepted edges split the full ranges into rows and columns. Temperatures are held as integer
 * tenths of a degree.
 */
using System.Text.Json.Nodes;

namespace ElbeDex;

public static class IotClimateRuleShape
{
    /// <summary>
    /// If either limit is exceeded, Outdoor returns a table shape instead of a grid.
    /// </summary>
    public const int MaxGridRows = 8;
    public const int MaxGridColumns = 8;
    /// <summary>
    /// The outdoor temperature range in tenths, -50.0 to 60.0 degrees, gives the outermost row
    /// edges.
    /// </summary>
    internal const int MinimumTenths = -500;
    internal const int MaximumTenths = 600;
    internal const int MaximumSeats = 9_999;

    public static HvacIndoorShape Indoor(IReadOnlyList<IotClimateIndoorRuleSnapshot> normalizedRules)
    {
        ArgumentNullException.ThrowIfNull(normalizedRules);
        var overlaps = IotClimateRuleCoverage.IndoorOverlaps(normalizedRules);
        // Each band keeps the rule's position in the input list as its index; null rules are
        // skipped and the rest are sorted by minimum seats.
        var bands = normalizedRules
            .Select((rule, index) => (Rule: rule, Index: index))
            .Where(item => item.Rule is not null)
            .OrderBy(item => item.Rule.MinOccupiedSeats)
            .Select(item => new HvacIndoorBand(item.Index, item.Rule.RuleId ?? string.Empty, item.Rule.MinOccupiedSeats,
                item.Rule.MaxOccupiedSeats, item.Rule.MinimumUnitCount, item.Rule.MaximumUnitCount,
                item.Rule.TargetTemperature))
            .ToList();
        // Any overlap forces a table; without overlaps the bands form a ladder.
        return new HvacIndoorShape(overlaps.Count > 0 ? HvacIndoorShapeKind.Table : HvacIndoorShapeKind.Ladder, bands,
            IotClimateRuleCoverage.IndoorGaps(normalizedRules), overlaps);
    }
    public static HvacOutdoorShape Outdoor(IReadOnlyList<IotClimateOutdoorRuleSnapshot> normalizedRules)
    {
        ArgumentNullException.ThrowIfNull(normalizedRules);
        var rects = IotClimateRuleCoverage.OutdoorRects(normalizedRules);
        var accepted = new List<IotClimateRuleCoverage.OutdoorRect>();
        var legacy = new List<IotClimateRuleCoverage.OutdoorRect>();
        // Wider temperature spans come first, then wider seat spans, then lower index, so this
        // order decides which of two intersecting rects is accepted.
        foreach (var rect in rects.OrderByDescending(static rect => rect.MaxTenths - rect.MinTenths).ThenByDescending(static rect => rect.MaxSeats - rect.MinSeats).ThenBy(static rect => rect.Index))
            if (accepted.Any(other => other.Intersects(rect))) legacy.Add(rect);
            else accepted.Add(rect);
        // Edges are exclusive upper bounds, hence max + 1. For example, one accepted rect 0..200
        // gives edges -500, 0, 201, 601 and rows -500..-1, 0..200, 201..600.
        var temperatureEdges = Edges(MinimumTenths, MaximumTenths + 1,
            accepted.SelectMany(static rect => new[] { rect.MinTenths, rect.MaxTenths + 1 }));
        var seatEdges = Edges(0, MaximumSeats + 1,
            accepted.SelectMany(static rect => new[] { rect.MinSeats, rect.MaxSeats + 1 }));
        var rows = Enumerable.Range(0, temperatureEdges.Count - 1)
            .Select(index => new HvacOutdoorRow(temperatureEdges[index], temperatureEdges[index + 1] - 1)).ToList();
        var columns = Enumerable.Range(0, seatEdges.Count - 1)
            .Select(index => new HvacOutdoorColumn(seatEdges[index], seatEdges[index + 1] - 1)).ToList();
        // With too many bands, no grid is built and every rect index is reported.
        if (rows.Count > MaxGridRows || columns.Count > MaxGridColumns)
            return new HvacOutdoorShape(HvacOutdoorShapeKind.Table, Array.Empty<HvacOutdoorRow>(),
                Array.Empty<HvacOutdoorColumn>(), Array.Empty<HvacOutdoorTile>(),
                rects.Select(static rect => rect.Index).OrderBy(static index => index).ToList(),
                Array.Empty<HvacOutdoorCell>());
        var tiles = accepted.Select(rect =>
        {
            // Every value looked up here was added to the edge list, so BinarySearch returns its
            // exact position and the differences give the spans.
            var row = temperatureEdges.BinarySearch(rect.MinTenths);
            var endRow = temperatureEdges.BinarySearch(rect.MaxTenths + 1);
            var column = seatEdges.BinarySearch(rect.MinSeats);
            var endColumn = seatEdges.BinarySearch(rect.MaxSeats + 1);
            // A tile is marked overridden when an intersecting legacy rect wins by
            // EnginePrefersOutdoor.
            var overridden = legacy.Any(other => other.Intersects(rect) &&
                IotClimateRuleCoverage.EnginePrefersOutdoor(normalizedRules, other.Index, rect.Index));
            return new HvacOutdoorTile(rect.Index, normalizedRules[rect.Index].RuleId ?? string.Empty, row,
                endRow - row, column, endColumn - column, overridden);
        }).OrderBy(static tile => tile.Row).ThenBy(static tile => tile.Column).ToList();
        var cells = new List<HvacOutdoorCell>(rows.Count * columns.Count);
        for (var row = 0; row < rows.Count; row++)
        {
            for (var column = 0; column < columns.Count; column++)
            {
                // tileIndex points into the tiles list sorted by row and column, not into the rule
                // list.
                var tileIndex = tiles.FindIndex(tile => row >= tile.Row && row < tile.Row + tile.RowSpan &&
                    column >= tile.Column && column < tile.Column + tile.ColumnSpan);
                if (tileIndex >= 0)
                    cells.Add(new HvacOutdoorCell(row, column, HvacOutdoorCellState.Covered, tileIndex));
                else
                {
                    // Index -1 marks a probe rect built from the cell bounds.
                    var cell = new IotClimateRuleCoverage.OutdoorRect(-1, rows[row].MinTenths, rows[row].MaxTenths,
                        columns[column].MinSeats, columns[column].MaxSeats);
                    // Uncovered cells touched by a legacy rect show as partial; the rest stay
                    // blank.
                    cells.Add(new HvacOutdoorCell(row, column,
                        legacy.Any(other => other.Intersects(cell)) ? HvacOutdoorCellState.LegacyPartial : HvacOutdoorCellState.Blank, null));
                }
            }
        }
        return new HvacOutdoorShape(HvacOutdoorShapeKind.Grid, rows, columns, tiles,
            legacy.Select(static rect => rect.Index).OrderBy(static index => index).ToList(), cells);
    }
    public static int ToTenths(double celsius)
    {
        if (!double.IsFinite(celsius)) throw new ArgumentOutOfRangeException(nameof(celsius), "기온은 숫자여야 합니다.");
        // Clamping before scaling keeps the product within int range. Math.Round rounds halves to
        // even, so 21.37 gives 214 and 0.25 gives 2.
        return (int)Math.Round(Math.Clamp(celsius, -100_000, 100_000) * 10);
    }
    public static double FromTenths(int tenths) => tenths / 10d;
    /// <summary>
    /// Both outer bounds are included, and the result is sorted and distinct.
    /// </summary>
    private static List<int> Edges(int first, int last, IEnumerable<int> edges) =>
        edges.Append(first).Append(last).Distinct().OrderBy(static edge => edge).ToList();
}

public sealed class IotClimateServerUpdateRequiredException : InvalidOperationException
{
    public IotClimateServerUpdateRequiredException()
        : base(DefaultMessage)
    {
    }

    /// <summary>
    /// Passing true selects the command-temperature message; otherwise DefaultMessage is used.
    /// </summary>
    public IotClimateServerUpdateRequiredException(bool requiresCommandTemperatures)
        : base(requiresCommandTemperatures
            ? "자동 온도 보정을 저장하려면 DB 서버를 함께 업데이트해 주세요. 현재 설정은 저장하지 않았습니다."
            : DefaultMessage)
    {
    }

    public const string DefaultMessage =
        "독립 환기·보조 장치 자동화를 저장하려면 DB 서버를 함께 업데이트해 주세요. 현재 설정은 저장하지 않았습니다.";
}
