/*
 * A record describing how one product menu is laid out: its product list, grid size, icon,
 * background, slide and set, recommendation and best-product lists, content block order and tiles.
 * Only MenuKey and ProductIds must be supplied.
 */
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Optional lists default to null rather than empty, so readers must check for null.
/// IsSetRecommendationEnabled defaults to null while the other nullable flags default to true or
/// false. Record equality compares list members by reference, so equal contents in separate lists
/// do not make two snapshots equal.
/// </summary>
public sealed record ProductMenuLayoutSnapshot(
    string MenuKey,
    IReadOnlyList<string> ProductIds,
    bool IsVisible = true,
    int ProductColumnCount = 0,
    int ProductRowCount = 0,
    string IconKey = "",
    string BackgroundDescription = "",
    IReadOnlyList<ProductThemeImageSnapshot>? BackgroundImages = null,
    IReadOnlyList<string>? SlideProductIds = null,
    IReadOnlyList<ProductSlideProductSnapshot>? SlideProducts = null,
    bool IsSlideEnabled = true,
    string DisplayLayout = "default",
    bool? IsBestBannerEnabled = false,
    bool? IsSetRecommendationEnabled = null,
    bool? IsSetProductsEnabled = true,
    IReadOnlyList<string>? SetProductIds = null,
    IReadOnlyList<string>? SetRecommendationProductIds = null,
    IReadOnlyList<string>? BestProductIds = null,
    IReadOnlyList<string>? ContentBlockOrder = null,
    IReadOnlyList<ProductMenuTileSnapshot>? Tiles = null,
    int? TileContentVersion = null);
