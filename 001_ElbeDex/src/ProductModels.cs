/*
 * Immutable positional records that carry a product catalog as plain data. Categories, products
 * and inventory histories are required, while layouts, schedules, distributors, stats and
 * recommendations are optional and default to null.
 */
namespace ElbeDex;

/// <summary>
/// Both menu column counts default to 4 and the order layout defaults to "nplay". The optional
/// lists are nullable, so readers must check for null before enumerating them.
/// </summary>
public sealed record ProductCatalogSnapshot(
    IReadOnlyList<string> Categories,
    IReadOnlyList<ProductCatalogItemSnapshot> Products,
    IReadOnlyList<ProductInventoryHistorySnapshot> InventoryHistories,
    IReadOnlyList<string>? FeatureTags = null,
    IReadOnlyList<ProductMenuLayoutSnapshot>? ProductMenuLayouts = null,
    int ProductMenuColumnCount = 4,
    string? ProductOrderLayout = "nplay",
    IReadOnlyList<ProductMenuLayoutSnapshot>? UnmannedProductMenuLayouts = null,
    int UnmannedProductMenuColumnCount = 4,
    IReadOnlyList<ProductUnmannedScheduleSnapshot>? UnmannedProductSchedules = null,
    IReadOnlyList<ProductDistributorSnapshot>? Distributors = null,
    ProductUnmannedPaymentSettingsSnapshot? UnmannedPaymentSettings = null,
    string? ProductMenuSortMode = null,
    IReadOnlyList<ProductStatSnapshot>? ProductStats = null,
    IReadOnlyList<ProductCoOrderRecommendationSnapshot>? CoOrderRecommendations = null);

/// <summary>
/// Only the name is required. The site, phone and memo fields default to empty strings rather than
/// null.
/// </summary>
public sealed record ProductDistributorSnapshot(
    string DistributorName,
    string DistributorSiteUrl = "",
    string DistributorPhoneNumber = "",
    string DistributorMemo = "");

/// <summary>
/// Links a group id and name to the product ids it lists.
/// </summary>
public sealed record ProductRecommendationGroupSnapshot(
    string GroupId,
    string GroupName,
    IReadOnlyList<string> ProductIds);
