/*
 * Records describe menu tiles with their images, slides and banner, and a layout result that holds
 * grid dimensions and per-tile placements.
 */
namespace ElbeDex;

public sealed record ProductMenuTileImageSnapshot(
    string ProductId,
    ProductThemeImageSnapshot Image);

public sealed record ProductMenuTileSnapshot(
    string TileId,
    string ProductId,
    int ColumnSpan = 1,
    int RowSpan = 1,
    int Page = 0,
    int Row = -1,
    int Column = -1,
    IReadOnlyList<string>? SlideProductIds = null,
    int SlideIntervalSeconds = 5,
    IReadOnlyList<ProductMenuTileImageSnapshot>? Images = null,
    ProductMenuBannerSnapshot? Banner = null);

public sealed record ProductMenuTileLayoutResult(
    int Columns,
    int Rows,
    IReadOnlyList<ProductMenuTilePlacement> Placements)
{
    /// <summary>
    /// The count is the highest placement page plus one, or 1 with no placements; for example,
    /// placements on pages 0 and 2 give 3.
    /// </summary>
    public int PageCount => Placements.Count == 0
        ? 1
        : Placements.Max(static placement => placement.Page) + 1;
}
