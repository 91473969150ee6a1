/*
 * Record pairing a tile snapshot with its page, row, column and spans.
 */
using ElbeDex;

namespace ElbeDex
{
    public sealed record ProductMenuTilePlacement(
        ProductMenuTileSnapshot Tile,
        int Page,
        int Row,
        int Column,
        int ColumnSpan,
        int RowSpan);
}
