/*
 * Cleans, places and merges the product menu's tile layouts. Tiles are either product tiles (one
 * product, or a slideshow of products) or banner tiles, which carry no product. Most public
 * methods run their input through NormalizeTiles first, so ids, spans, positions and images are
 * always within limits before anything else happens. ResolveTiles chooses which tile list a layout
 * uses, Arrange fits tiles onto pages of a grid, Compact packs them again, PreserveExistingTiles
 * merges incoming layouts with stored ones, and FilterTiles keeps only visible products.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class ProductMenuTileLayout
{
    /// <summary>
    /// Returns null for a null input so callers can tell "no tile list" apart from an empty one.
    /// Each kept tile gets a unique id, a product id that belongs to its slides, clamped spans and
    /// page, and images only for products it shows.
    /// </summary>
    public static IReadOnlyList<ProductMenuTileSnapshot>? NormalizeTiles(
        IEnumerable<ProductMenuTileSnapshot>? tiles)
    {
        if (tiles == null)
        {
            return null;
        }

        var result = new List<ProductMenuTileSnapshot>();
        var seenTileIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The cap of 1000 is applied before any tile is skipped, so skipped tiles still count
        // toward it.
        foreach (var source in tiles.Where(tile => tile != null).Take(1000))
        {
            var banner = ProductMenuBannerDefaults.Normalize(source.Banner);
            // A banner that was supplied but fails normalization drops the whole tile instead of
            // turning it into a product tile.
            if (source.Banner != null && banner == null)
            {
                continue;
            }

            var productId = InputSecurity.NormalizeIdentifier(source.ProductId, 80, "");
            var slideProductIds = banner == null
                ? (source.SlideProductIds ?? Array.Empty<string>())
                : Array.Empty<string>();
            var cleanSlideProductIds = slideProductIds
                .Select(id => InputSecurity.NormalizeIdentifier(id, 80, ""))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(30)
                .ToArray();
            // The tile's product must be one of its slides. For example, product "a" with slides
            // ["b","c"] becomes "b", and an empty product with slides becomes the first slide.
            if (
                cleanSlideProductIds.Length > 0
                && !cleanSlideProductIds.Contains(productId, StringComparer.OrdinalIgnoreCase)
            )
            {
                productId = cleanSlideProductIds[0];
            }

            if (banner != null)
            {
                productId = string.Empty;
            }
            else if (string.IsNullOrWhiteSpace(productId))
            {
                continue;
            }

            var tileId = InputSecurity.NormalizeIdentifier(source.TileId, 80, "");
            if (string.IsNullOrWhiteSpace(tileId))
            {
                // The fallback id uses the number of tiles kept so far, so the third kept tile
                // gets "tile-2". Whenever an id repeats, case-insensitively, only the first tile
                // with that id is kept.
                tileId = $"tile-{result.Count}";
            }
            if (!seenTileIds.Add(tileId))
            {
                continue;
            }

            // A position outside the 8x8 grid is stored as -1/-1, which Arrange treats as "place
            // automatically".
            var hasPlacement = source.Row >= 0
                && source.Row < 8
                && source.Column >= 0
                && source.Column < 8;
            // Images are kept only for the tile's product or its slides, at most one per product
            // id. Only the first 30 non-null entries are looked at, and entries whose normalized
            // image has neither a path nor base64 data are dropped.
            var imageProductIds = new HashSet<string>(
                cleanSlideProductIds.Append(productId),
                StringComparer.OrdinalIgnoreCase);
            var seenImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var images = banner != null || source.Images == null
                ? null
                : source.Images
                    .Where(entry => entry != null && entry.Image != null)
                    .Take(30)
                    .Select(entry => entry with
                    {
                        ProductId = InputSecurity.NormalizeIdentifier(entry.ProductId, 80, ""),
                    })
                    .Where(entry => imageProductIds.Contains(entry.ProductId)
                                    && seenImages.Add(entry.ProductId))
                    .Select(entry => entry with
                    {
                        Image = ProductCatalogDefaults.NormalizeMenuTileImage(entry.Image),
                    })
                    .Where(entry => !string.IsNullOrWhiteSpace(entry.Image.ImagePath)
                                    || !string.IsNullOrWhiteSpace(entry.Image.ImageBase64))
                    .ToArray();

            result.Add(source with
            {
                TileId = tileId,
                ProductId = productId,
                ColumnSpan = Math.Clamp(source.ColumnSpan, 1, 5),
                RowSpan = Math.Clamp(source.RowSpan, 1, 5),
                Page = Math.Clamp(source.Page, 0, 999),
                Row = hasPlacement ? source.Row : -1,
                Column = hasPlacement ? source.Column : -1,
                SlideProductIds = cleanSlideProductIds.Length > 0 ? cleanSlideProductIds : null,
                SlideIntervalSeconds = Math.Clamp(source.SlideIntervalSeconds, 1, 60),
                Images = images,
                Banner = banner,
            });
        }

        return result;
    }

    /// <summary>
    /// Builds one unplaced 1x1 tile per distinct product id, with a five-second interval. Ids come
    /// from the position after deduplication, so ["a","A","b"] gives "product-0" for "a" and
    /// "product-1" for "b".
    /// </summary>
    public static IReadOnlyList<ProductMenuTileSnapshot> CreateDefaultTiles(
        IEnumerable<string>? productIds)
        => (productIds ?? Array.Empty<string>())
            .Select(id => InputSecurity.NormalizeIdentifier(id, 80, ""))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(1000)
            .Select((id, index) => new ProductMenuTileSnapshot(
                $"product-{index}",
                id,
                1,
                1,
                0,
                -1,
                -1,
                null,
                5,
                null,
                null))
            .ToArray();

    /// <summary>
    /// An explicit tile list always wins, even an empty one. Otherwise tiles are built only when
    /// slides are enabled and at least one slide product id survives cleaning.
    /// </summary>
    public static IReadOnlyList<ProductMenuTileSnapshot>? ResolveTiles(
        ProductMenuLayoutSnapshot? layout,
        IEnumerable<string>? fallbackProductIds)
    {
        if (layout?.Tiles != null)
        {
            return NormalizeTiles(layout.Tiles);
        }
        // A null layout also ends here.
        if (layout?.IsSlideEnabled != true)
        {
            return null;
        }

        // Products from the slide records come first, then plain slide ids. Duplicates are removed
        // case-insensitively and at most 30 are kept.
        var legacyIds = (layout.SlideProducts ?? Array.Empty<ProductSlideProductSnapshot>())
            .Select(slide => slide.ProductId)
            .Concat(layout.SlideProductIds ?? Array.Empty<string>())
            .Select(id => InputSecurity.NormalizeIdentifier(id, 80, ""))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(30)
            .ToArray();
        if (legacyIds.Length == 0)
        {
            return null;
        }

        // The slide tile spans two columns and comes first, followed by one default tile per
        // fallback product. A product can therefore appear both in the slideshow and as its own
        // tile.
        return NormalizeTiles(new[]
            {
                new ProductMenuTileSnapshot(
                    "legacy-slide",
                    legacyIds[0],
                    2,
                    1,
                    0,
                    -1,
                    -1,
                    legacyIds,
                    5,
                    null,
                    null),
            }.Concat(CreateDefaultTiles(fallbackProductIds)));
    }

    /// <summary>
    /// The grid is clamped to 1..8 in each direction, then widened to the largest tile span. This
    /// guarantees every tile fits on an empty page, which is what lets the auto-placement loop
    /// below end. For example, columns 3 with a tile spanning 5 gives 5 columns.
    /// </summary>
    public static ProductMenuTileLayoutResult Arrange(
        IEnumerable<ProductMenuTileSnapshot>? tiles,
        int columns,
        int rows)
    {
        var normalized = (NormalizeTiles(tiles) ?? Array.Empty<ProductMenuTileSnapshot>()).ToArray();
        columns = Math.Max(
            Math.Clamp(columns, 1, 8),
            normalized.Select(tile => tile.ColumnSpan).DefaultIfEmpty(1).Max());
        rows = Math.Max(
            Math.Clamp(rows, 1, 8),
            normalized.Select(tile => tile.RowSpan).DefaultIfEmpty(1).Max());
        var placements = new ProductMenuTilePlacement?[normalized.Length];
        // Pages are created lazily, and a page that has no entry counts as completely empty.
        var pages = new Dictionary<int, bool[,]>();

        // Checks the grid bounds first, then whether any cell the tile would cover is already
        // taken on that page.
        bool Fits(int page, int row, int column, ProductMenuTileSnapshot tile)
        {
            if (row < 0 || column < 0 || row + tile.RowSpan > rows || column + tile.ColumnSpan > columns)
            {
                return false;
            }

            if (!pages.TryGetValue(page, out var cells))
            {
                return true;
            }

            for (var r = row; r < row + tile.RowSpan; r++)
            {
                for (var c = column; c < column + tile.ColumnSpan; c++)
                {
                    if (cells[r, c])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        void Place(int index, int page, int row, int column)
        {
            var tile = normalized[index];
            if (!pages.TryGetValue(page, out var cells))
            {
                pages[page] = cells = new bool[rows, columns];
            }
            for (var r = row; r < row + tile.RowSpan; r++)
            {
                for (var c = column; c < column + tile.ColumnSpan; c++)
                {
                    cells[r, c] = true;
                }
            }
            placements[index] = new ProductMenuTilePlacement(
                tile,
                page,
                row,
                column,
                tile.ColumnSpan,
                tile.RowSpan);
        }

        // The first pass honours stored positions in input order. A tile whose stored position
        // overlaps an earlier tile, or runs past the grid, is left for the second pass.
        for (var i = 0; i < normalized.Length; i++)
        {
            var tile = normalized[i];
            if (tile.Row >= 0 && tile.Column >= 0 && Fits(tile.Page, tile.Row, tile.Column, tile))
            {
                Place(i, tile.Page, tile.Row, tile.Column);
            }
        }

        // Tiles still unplaced are scanned row by row from their own page onward, moving to the
        // next page until a free spot appears. The page number is not capped here, so it can grow
        // past 999.
        for (var i = 0; i < normalized.Length; i++)
        {
            if (placements[i] != null)
            {
                continue;
            }
            var tile = normalized[i];
            var placed = false;
            var page = tile.Page;
            while (!placed)
            {
                for (var row = 0; row < rows && !placed; row++)
                {
                    for (var column = 0; column < columns && !placed; column++)
                    {
                        if (!Fits(page, row, column, tile))
                        {
                            continue;
                        }
                        Place(i, page, row, column);
                        placed = true;
                    }
                }
                page++;
            }
        }

        // Every entry was filled by one of the two passes, and placements stay in the order of the
        // normalized input.
        return new ProductMenuTileLayoutResult(
            columns,
            rows,
            placements.Select(placement => placement!).ToArray());
    }

    /// <summary>
    /// First packs the tiles from page 0 while ignoring their stored positions. If the stored
    /// positions already match that packing, it is returned unchanged. Otherwise, with
    /// preservePositionOrder, the tiles are arranged at their stored positions, sorted by page, row
    /// and column, and packed again in that visual order, so the on-screen sequence survives while
    /// gaps close. Without preservePositionOrder, the tiles are packed in list order.
    /// </summary>
    public static IReadOnlyList<ProductMenuTileSnapshot> Compact(
        IEnumerable<ProductMenuTileSnapshot>? tiles,
        int columns,
        int rows,
        bool preservePositionOrder = true)
    {
        var originalTiles = (NormalizeTiles(tiles) ?? Array.Empty<ProductMenuTileSnapshot>()).ToArray();
        var currentOrder = Arrange(
            originalTiles.Select(tile => tile with { Page = 0, Row = -1, Column = -1 }),
            columns,
            rows);
        var alreadyCompact = originalTiles
            .Zip(currentOrder.Placements)
            .All(pair => pair.First.Page == pair.Second.Page
                         && pair.First.Row == pair.Second.Row
                         && pair.First.Column == pair.Second.Column);
        var arranged = preservePositionOrder && !alreadyCompact
            ? Arrange(
                Arrange(
                        originalTiles,
                        columns,
                        rows)
                    .Placements
                    .OrderBy(placement => placement.Page)
                    .ThenBy(placement => placement.Row)
                    .ThenBy(placement => placement.Column)
                    .Select(placement => placement.Tile with
                    {
                        Page = 0,
                        Row = -1,
                        Column = -1,
                    }),
                columns,
                rows)
            : currentOrder;
        // The packed positions are written back into the tiles, so the result carries explicit
        // positions.
        return arranged.Placements
            .Select(placement => placement.Tile with
            {
                Page = placement.Page,
                Row = placement.Row,
                Column = placement.Column,
            })
            .ToArray();
    }

    /// <summary>
    /// Returns null for a null incoming list. Stored layouts are matched by menu key,
    /// case-insensitively, and the last stored layout wins when keys repeat. An incoming layout
    /// with no tile list takes over the stored tiles as they are.
    /// </summary>
    public static IReadOnlyList<ProductMenuLayoutSnapshot>? PreserveExistingTiles(
        IReadOnlyList<ProductMenuLayoutSnapshot>? incoming,
        IReadOnlyList<ProductMenuLayoutSnapshot>? existing)
    {
        if (incoming == null)
        {
            return null;
        }

        var previous = (existing ?? Array.Empty<ProductMenuLayoutSnapshot>())
            .GroupBy(layout => layout.MenuKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.OrdinalIgnoreCase);

        return incoming.Select(layout =>
            {
                if (!previous.TryGetValue(layout.MenuKey, out var stored))
                {
                    return layout;
                }
                if (layout.Tiles == null)
                {
                    return layout with { Tiles = stored.Tiles };
                }

                // Stored tiles are matched by tile id, and the last stored tile wins for repeated
                // ids.
                var storedTiles = (stored.Tiles ?? Array.Empty<ProductMenuTileSnapshot>())
                    .GroupBy(tile => tile.TileId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last(),
                        StringComparer.OrdinalIgnoreCase);
                var result = layout.Tiles
                    .Select(tile =>
                    {
                        if (!storedTiles.TryGetValue(tile.TileId, out var storedTile))
                        {
                            return tile;
                        }
                        // A stored banner is kept only for an incoming tile that has no banner, no
                        // product id, and a stored banner with at least one slide.
                        var banner = tile.Banner
                                     ?? (string.IsNullOrWhiteSpace(tile.ProductId)
                                         && storedTile.Banner?.Slides.Count > 0
                                         ? storedTile.Banner
                                         : null);
                        // Links are carried over only when both sides have a banner.
                        if (banner != null && tile.Banner != null && storedTile.Banner != null)
                        {
                            banner = PreserveLegacyBannerLinks(banner, storedTile.Banner);
                        }
                        return tile with
                        {
                            Images = banner == null ? tile.Images ?? storedTile.Images : null,
                            Banner = banner,
                        };
                    })
                    .ToList();
                // When the content version is missing or below 1, stored banner tiles whose ids
                // are absent from the incoming list are appended, so they are not lost.
                if ((layout.TileContentVersion ?? 0) < 1)
                {
                    var incomingIds = result
                        .Select(tile => tile.TileId)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    result.AddRange((stored.Tiles ?? Array.Empty<ProductMenuTileSnapshot>())
                        .Where(tile => tile.Banner != null && !incomingIds.Contains(tile.TileId)));
                }

                return layout with { Tiles = result };
            })
            .ToArray();
    }

    /// <summary>
    /// Copies links only when the incoming banner has none and the stored one has. Each incoming
    /// slide takes the link of the stored slides that show the same image, but only if those slides
    /// yield exactly one distinct link. With no match, or with two different links, the slide gets
    /// an empty link with target "window", as do stored slides that have no link entry.
    /// </summary>
    private static ProductMenuBannerSnapshot PreserveLegacyBannerLinks(
        ProductMenuBannerSnapshot incoming,
        ProductMenuBannerSnapshot stored)
    {
        if (incoming.SlideLinks != null || stored.SlideLinks == null)
        {
            return incoming;
        }

        var links = incoming.Slides.Select(image =>
            stored.Slides
                .Select((oldImage, index) => new { oldImage, index })
                .Where(item => SameBannerImage(image, item.oldImage))
                .Select(item => item.index < stored.SlideLinks.Count
                    ? stored.SlideLinks[item.index] ?? new ProductMenuBannerLinkSnapshot("", "window")
                    : new ProductMenuBannerLinkSnapshot("", "window"))
                .Distinct()
                .ToArray())
            .Select(matches => matches.Length == 1
                ? matches[0]
                : new ProductMenuBannerLinkSnapshot("", "window"))
            .ToArray();
        return incoming with { SlideLinks = links };
    }

    /// <summary>
    /// Compares base64 data when both sides have it. Otherwise compares paths, and two slides
    /// without a path on both sides never match.
    /// </summary>
    private static bool SameBannerImage(
        ProductThemeImageSnapshot left,
        ProductThemeImageSnapshot right)
    {
        if (!string.IsNullOrWhiteSpace(left.ImageBase64)
            && !string.IsNullOrWhiteSpace(right.ImageBase64))
        {
            return string.Equals(left.ImageBase64, right.ImageBase64, StringComparison.Ordinal);
        }
        return !string.IsNullOrWhiteSpace(left.ImagePath)
               && !string.IsNullOrWhiteSpace(right.ImagePath)
               && string.Equals(left.ImagePath, right.ImagePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Banner tiles are always kept. A slide tile keeps only its visible slides and their images,
    /// and its product becomes the first visible slide; if no slide is visible, the tile is
    /// dropped. A plain tile is kept only if its product is visible. Each match uses the comparer
    /// of the visibleProductIds set.
    /// </summary>
    public static IReadOnlyList<ProductMenuTileSnapshot>? FilterTiles(
        IReadOnlyList<ProductMenuTileSnapshot>? tiles,
        ISet<string> visibleProductIds)
    {
        if (tiles == null)
        {
            return null;
        }

        var result = new List<ProductMenuTileSnapshot>();
        foreach (var tile in NormalizeTiles(tiles) ?? Array.Empty<ProductMenuTileSnapshot>())
        {
            if (tile.Banner != null)
            {
                result.Add(tile);
                continue;
            }
            var slideIds = tile.SlideProductIds;
            if (slideIds != null && slideIds.Count > 0)
            {
                var clean = slideIds.Where(visibleProductIds.Contains).ToArray();
                if (clean.Length > 0)
                {
                    result.Add(tile with
                    {
                        ProductId = clean[0],
                        SlideProductIds = clean,
                        Images = tile.Images?
                            .Where(image => visibleProductIds.Contains(image.ProductId))
                            .ToArray(),
                    });
                }
                continue;
            }
            if (visibleProductIds.Contains(tile.ProductId))
            {
                result.Add(tile);
            }
        }
        return result;
    }
}
