/*
 * Immutable records pairing a shape kind with its rows, columns, tiles, rule indexes and grid
 * cells.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    public sealed record HvacOutdoorCell(
        int Row,
        int Column,
        HvacOutdoorCellState State,
        int? TileIndex
    );

    /// <summary>
    /// Equality compares these lists by reference, not by contents.
    /// </summary>
    public sealed record HvacOutdoorShape(
        HvacOutdoorShapeKind Kind,
        IReadOnlyList<HvacOutdoorRow> Rows,
        IReadOnlyList<HvacOutdoorColumn> Columns,
        IReadOnlyList<HvacOutdoorTile> Tiles,
        IReadOnlyList<int> LegacyRuleIndexes,
        IReadOnlyList<HvacOutdoorCell> Cells
    );
}
