/*
 * Holds one catalog product as an immutable positional record covering price, sale schedule,
 * stock, images, recipe, options, set parts, purchase bonuses and distributor details. Changes are
 * made by copying with a with-expression, and equality compares the list members by reference, not
 * by content.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>
    /// The first twenty-one parameters, through ImageBase64, are required and the rest are
    /// optional. Optional lists such as FeatureTags, OptionGroups, ThemeImages, BestImages,
    /// SetComponents and RecommendationGroups default to null rather than empty, so readers must
    /// check them. ProductKind defaults to "single" and both bonus validity periods default to 30
    /// days.
    /// </summary>
    public sealed record ProductCatalogItemSnapshot(
        string ProductId,
        string Category,
        bool IsNew,
        bool IsBest,
        bool IsRecommended,
        string ProductName,
        int SalePrice,
        int DiscountPrice,
        string Description,
        string Barcode,
        bool SellOnCustomerPc,
        bool SellOnPrepaidDevice,
        bool IsSoldOut,
        bool IsSaleEnabled,
        string SaleStartTime,
        string SaleEndTime,
        IReadOnlyList<string> SaleDays,
        int StockQuantity,
        string ImagePath,
        string ImageFileName,
        string ImageBase64,
        bool IsStockManaged = false,
        int StockPackageQuantity = 0,
        int WarehouseStockQuantity = 0,
        int DisplayStockQuantity = 0,
        bool IsDisplayStockEnabled = false,
        bool IsRecipeEnabled = false,
        string RecipeDocumentXaml = "",
        string RecipeImagePath = "",
        string RecipeImageFileName = "",
        string RecipeImageBase64 = "",
        IReadOnlyList<string> FeatureTags = null,
        string ProductKind = "single",
        bool IsOptionMenuEnabled = false,
        IReadOnlyList<ProductOptionGroupSnapshot> OptionGroups = null,
        IReadOnlyList<ProductThemeImageSnapshot> ThemeImages = null,
        IReadOnlyList<ProductThemeImageSnapshot> BestImages = null,
        IReadOnlyList<ProductSetComponentSnapshot> SetComponents = null,
        bool IsPurchaseBonusEnabled = false,
        bool IsPurchaseBonusMileageEnabled = false,
        int PurchaseBonusMileageAmount = 0,
        int PurchaseBonusMileageValidDays = 30,
        bool IsPurchaseBonusTimeEnabled = false,
        int PurchaseBonusTimeMinutes = 0,
        int PurchaseBonusTimePrice = 0,
        int PurchaseBonusTimeValidDays = 30,
        int PurchasePrice = 0,
        bool ExcludeOutsideUnmannedTime = false,
        string DistributorName = "",
        string DistributorSiteUrl = "",
        string DistributorPhoneNumber = "",
        string DistributorMemo = "",
        IReadOnlyList<ProductRecommendationGroupSnapshot> RecommendationGroups = null);
}
