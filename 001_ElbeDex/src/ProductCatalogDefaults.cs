/*
 * Normalizes a product catalog snapshot so every field is within fixed bounds and consistent with
 * the rest before it is used. NormalizeCatalog is the main entry point. It first normalizes each
 * product: text goes through InputSecurity helpers with per-field length limits, amounts are
 * floored or clamped, and images are validated. It then uses the resulting set of non-option
 * product IDs to filter recommendation groups and co-order recommendations. Menu layouts, unmanned
 * schedules, distributors and stats are normalized last, sharing one preferred image layout.
 * Legacy per-product theme and best images are folded into the main product image and then
 * cleared, and NormalizeLayoutSettings applies the layout part of the same rules to a standalone
 * settings snapshot.
 */
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// All members are static and hold no state; the constants below bound the values the normalizers
/// produce.
/// </summary>
public static class ProductCatalogDefaults
{
    /// <summary>
    /// Upper bound on products kept by NormalizeCatalog; non-null entries beyond the first 2000 are
    /// dropped.
    /// </summary>
    public const int MaxProducts = 2000;
    /// <summary>
    /// Column bounds for NormalizeProductMenuColumnCount: a non-positive count becomes 4, and any
    /// other count is clamped into 3..8.
    /// </summary>
    public const int DefaultProductMenuColumnCount = 4;
    public const int MinProductMenuColumnCount = 3;
    public const int MaxProductMenuColumnCount = 8;
    /// <summary>
    /// Row bounds for NormalizeProductMenuRowCount: the best menu defaults to 2 rows and other
    /// menus to 3, and positive counts are clamped into 1..8.
    /// </summary>
    public const int DefaultProductMenuRowCount = 3;
    public const int DefaultBestMenuRowCount = 2;
    public const int MinProductMenuRowCount = 1;
    public const int MaxProductMenuRowCount = 8;

    /// <summary>
    /// Returns a fresh catalog whose three constructor collections are empty; NormalizeCatalog
    /// returns this for a null catalog.
    /// </summary>
    public static ProductCatalogSnapshot CreateDefaultCatalog() =>
        new(
            Array.Empty<string>(),
            Array.Empty<ProductCatalogItemSnapshot>(),
            Array.Empty<ProductInventoryHistorySnapshot>());

    public static ProductCatalogSnapshot NormalizeCatalog(ProductCatalogSnapshot catalog)
    {
        if (catalog is null)
        {
            return CreateDefaultCatalog();
        }

        // The image layout is resolved once from the order layout and shared by product, slide and
        // menu image selection, so all of them pick images for the same layout.
        var preferredImageLayout = ProductOrderLayouts.ResolveImageLayout(catalog.ProductOrderLayout);
        // First pass: nulls are removed, the first 2000 products are kept and each is normalized.
        // Product IDs are final only after this pass.
        var products = (catalog.Products ?? Array.Empty<ProductCatalogItemSnapshot>())
            .Where(product => product is not null)
            .Take(MaxProducts)
            .Select(product => NormalizeProduct(product, preferredImageLayout))
            .ToList();
        // Only non-option products can be recommended. Their IDs form a case-insensitive set that
        // filters recommendation groups and co-order recommendations, so this set must be built
        // after the first pass.
        var completedProductIds = products
            .Where(product => !ProductCatalogProductKinds.IsOption(product.ProductKind))
            .Select(product => product.ProductId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Second pass: option products lose all recommendation groups. Other products keep only
        // what NormalizeGroups accepts, given the completed ID set and the product's own ID.
        products = products
            .Select(product => product with
            {
                RecommendationGroups = ProductCatalogProductKinds.IsOption(product.ProductKind)
                    ? new List<ProductRecommendationGroupSnapshot>()
                    : ProductRecommendationPolicy.NormalizeGroups(
                        product.RecommendationGroups,
                        product.ProductId,
                        completedProductIds)
            })
            .ToList();

        // The remaining fields are rebuilt from the original catalog. Inventory history keeps only
        // the last 5000 non-null entries in list order. Distributors are built from the normalized
        // product list, so distributor details entered on products are merged in. A null
        // ProductMenuSortMode stays null and is not defaulted.
        return catalog with
        {
            Categories = NormalizeTextList(catalog.Categories, maxTextLength: 80, maxCount: 200),
            Products = products,
            InventoryHistories = (catalog.InventoryHistories ?? Array.Empty<ProductInventoryHistorySnapshot>())
                .Where(history => history is not null)
                .TakeLast(5000)
                .Select(NormalizeInventoryHistory)
                .ToList(),
            FeatureTags = NormalizeTextList(catalog.FeatureTags, maxTextLength: 40, maxCount: 80),
            ProductMenuLayouts = NormalizeMenuLayouts(
                catalog.ProductMenuLayouts,
                preferredImageLayout),
            ProductMenuColumnCount = NormalizeProductMenuColumnCount(catalog.ProductMenuColumnCount),
            ProductOrderLayout = ProductOrderLayouts.Normalize(catalog.ProductOrderLayout),
            UnmannedProductMenuLayouts = NormalizeMenuLayouts(
                catalog.UnmannedProductMenuLayouts,
                preferredImageLayout),
            UnmannedProductMenuColumnCount = NormalizeProductMenuColumnCount(catalog.UnmannedProductMenuColumnCount),
            UnmannedProductSchedules = NormalizeUnmannedSchedules(catalog.UnmannedProductSchedules),
            Distributors = NormalizeDistributors(catalog.Distributors, products),
            UnmannedPaymentSettings = NormalizeUnmannedPaymentSettings(catalog.UnmannedPaymentSettings),
            ProductMenuSortMode = catalog.ProductMenuSortMode is null
                ? null
                : ProductMenuSortModes.Normalize(catalog.ProductMenuSortMode),
            ProductStats = NormalizeProductStats(catalog.ProductStats),
            CoOrderRecommendations = ProductCoOrderRecommendationPolicy.Normalize(
                catalog.CoOrderRecommendations,
                completedProductIds)
        };
    }

    /// <summary>
    /// Null input stays null, so callers can tell "no stats" apart from "empty stats". Entries are
    /// keyed by trimmed product ID, ignoring case; the first entry for an ID wins, and null items
    /// or blank IDs are skipped. Each counter is floored at zero, so a SalesQuantity of -3 becomes
    /// 0.
    /// </summary>
    public static IReadOnlyList<ProductStatSnapshot>? NormalizeProductStats(
        IReadOnlyList<ProductStatSnapshot>? stats)
    {
        if (stats is null)
        {
            return null;
        }

        var byProductId = new Dictionary<string, ProductStatSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in stats)
        {
            // A null item gives an empty ID and is skipped by the check below, so the
            // null-forgiving access after it only ever sees non-null items.
            var productId = (item?.ProductId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(productId) || byProductId.ContainsKey(productId))
            {
                continue;
            }

            byProductId[productId] = new ProductStatSnapshot(
                productId,
                Math.Max(0L, item!.SalesQuantity),
                Math.Max(0L, item.MonthSalesQuantity),
                Math.Max(0L, item.WeekSalesQuantity),
                Math.Max(0L, item.DaySalesQuantity),
                Math.Max(0L, item.RecommendCount),
                Math.Max(0L, item.ClickCount));
        }

        // Dictionary enumeration order is unspecified, so the output order should not be assumed
        // to follow the input order.
        return byProductId.Values.ToList();
    }

    /// <summary>
    /// Only a null argument is replaced, with a default settings object; a non-null argument is
    /// returned as is.
    /// </summary>
    public static ProductUnmannedPaymentSettingsSnapshot NormalizeUnmannedPaymentSettings(
        ProductUnmannedPaymentSettingsSnapshot? settings)
    {
        return settings ?? new ProductUnmannedPaymentSettingsSnapshot();
    }

    /// <summary>
    /// Applies the layout-related part of NormalizeCatalog to standalone settings, using the same
    /// preferred image layout rule. A null input yields a settings snapshot constructed with a null
    /// argument.
    /// </summary>
    public static ProductCatalogLayoutSettingsSnapshot NormalizeLayoutSettings(
        ProductCatalogLayoutSettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return new ProductCatalogLayoutSettingsSnapshot(null);
        }

        var preferredImageLayout = ProductOrderLayouts.ResolveImageLayout(settings.ProductOrderLayout);
        return settings with
        {
            ProductMenuLayouts = NormalizeMenuLayouts(settings.ProductMenuLayouts, preferredImageLayout),
            ProductMenuColumnCount = NormalizeProductMenuColumnCount(settings.ProductMenuColumnCount),
            ProductOrderLayout = ProductOrderLayouts.Normalize(settings.ProductOrderLayout),
            UnmannedProductMenuLayouts = NormalizeMenuLayouts(
                settings.UnmannedProductMenuLayouts,
                preferredImageLayout),
            UnmannedProductMenuColumnCount = NormalizeProductMenuColumnCount(settings.UnmannedProductMenuColumnCount),
            ProductMenuSortMode = settings.ProductMenuSortMode is null
                ? null
                : ProductMenuSortModes.Normalize(settings.ProductMenuSortMode)
        };
    }

    public static int NormalizeProductMenuColumnCount(int columnCount)
    {
        // 0(또는 음수)은 "미설정"으로 간주해 기본 열 수로 둔다.
        if (columnCount <= 0)
        {
            return DefaultProductMenuColumnCount;
        }

        // Positive counts are clamped, so 2 becomes 3 and 10 becomes 8.
        return Math.Clamp(columnCount, MinProductMenuColumnCount, MaxProductMenuColumnCount);
    }

    /// <summary>
    /// A non-positive count means unset: 0 gives 2 rows for the best menu and 3 otherwise. Positive
    /// counts are clamped into 1..8, so 12 becomes 8.
    /// </summary>
    public static int NormalizeProductMenuRowCount(int rowCount, bool isBestMenu = false)
    {
        if (rowCount <= 0)
        {
            return isBestMenu ? DefaultBestMenuRowCount : DefaultProductMenuRowCount;
        }

        return Math.Clamp(rowCount, MinProductMenuRowCount, MaxProductMenuRowCount);
    }

    /// <summary>
    /// Normalizes one product's fields and collapses its legacy image lists into the single main
    /// image.
    /// </summary>
    private static ProductCatalogItemSnapshot NormalizeProduct(
        ProductCatalogItemSnapshot product,
        string preferredImageLayout)
    {
        // An invalid or undecodable base64 image becomes empty and leaves legacyContentType empty.
        // A valid image keeps the original string together with its detected content type.
        var imageBase64 = NormalizeImageBase64(product.ImageBase64, allowBmp: false, out var legacyContentType);
        var imagePath = NormalizeLocalPathText(product.ImagePath);
        var imageFileName = product.ImageFileName;
        // When the preferred layout resolves to the best-top3-banner layout, no theme image is
        // picked here. Otherwise a theme image whose layout matches exactly, ignoring slide-style
        // images, is picked and later replaces the main image even if the product already has one.
        var preferredFinalImage = IsSameImageLayout(preferredImageLayout, "best-top3-banner")
            ? null
            : SelectLegacyLayoutImage(product.ThemeImages, preferredImageLayout, exactLayoutOnly: true, excludeSlideStyleImages: true);
        // Without an exact match, legacy images are used only when the product has neither an
        // image path nor valid base64 data. Theme images are tried first (preferred layout, then
        // nplay, then the first one), then best images in the same order.
        if (preferredFinalImage is null
            && string.IsNullOrWhiteSpace(imagePath)
            && string.IsNullOrWhiteSpace(imageBase64))
        {
            preferredFinalImage = SelectLegacyLayoutImage(product.ThemeImages, preferredImageLayout, excludeSlideStyleImages: true)
                ?? SelectLegacyLayoutImage(product.BestImages, preferredImageLayout, excludeSlideStyleImages: true);
        }

        // All four fields come from the same legacy image, so path, file name, data and content
        // type describe one file and not a mix of old and new values.
        if (preferredFinalImage is not null)
        {
            imagePath = preferredFinalImage.ImagePath;
            imageFileName = preferredFinalImage.ImageFileName;
            imageBase64 = preferredFinalImage.ImageBase64;
            legacyContentType = preferredFinalImage.ContentType;
        }

        // Unlike the product image, the recipe image may be BMP data.
        var recipeImageBase64 = NormalizeImageBase64(product.RecipeImageBase64, allowBmp: true, out var recipeContentType);

        // The kind is normalized first because IsSoldOut below depends on it: an option kind is
        // never marked sold out.
        var normalizedKind = ProductCatalogProductKinds.Normalize(product.ProductKind);
        // An ID that normalizes to nothing gets a new GUID in N format (32 hex digits), so
        // normalizing the same product twice gives different IDs. The recipe file name drops
        // everything from the first '?'. ThemeImages and BestImages are emptied because any image
        // chosen from them was moved into the main image above. Set components with neither ID nor
        // name after normalization are dropped.
        return product with
        {
            ProductId = InputSecurity.NormalizeIdentifier(product.ProductId, maxLength: 80, fallback: Guid.NewGuid().ToString("N")),
            Category = InputSecurity.NormalizePlainText(product.Category, maxLength: 80),
            ProductName = InputSecurity.NormalizePlainText(product.ProductName, maxLength: 120),
            SalePrice = Math.Max(0, product.SalePrice),
            DiscountPrice = Math.Max(0, product.DiscountPrice),
            Description = InputSecurity.NormalizePlainText(product.Description, maxLength: 1000, allowLineBreaks: true),
            Barcode = InputSecurity.NormalizeIdentifier(product.Barcode, maxLength: 80, fallback: ""),
            SaleStartTime = InputSecurity.NormalizePlainText(product.SaleStartTime, maxLength: 20),
            SaleEndTime = InputSecurity.NormalizePlainText(product.SaleEndTime, maxLength: 20),
            SaleDays = NormalizeTextList(product.SaleDays, maxTextLength: 20, maxCount: 14),
            StockQuantity = Math.Max(0, product.StockQuantity),
            ImagePath = NormalizeLocalPathText(imagePath),
            ImageFileName = InputSecurity.BuildSafeImageFileName(imageFileName, legacyContentType, "product-image"),
            ImageBase64 = imageBase64,
            StockPackageQuantity = Math.Max(0, product.StockPackageQuantity),
            WarehouseStockQuantity = Math.Max(0, product.WarehouseStockQuantity),
            DisplayStockQuantity = Math.Max(0, product.DisplayStockQuantity),
            RecipeDocumentXaml = InputSecurity.NormalizeRichTextPayload(product.RecipeDocumentXaml, maxCharacters: 6_291_456),
            RecipeImagePath = NormalizeLocalPathText(product.RecipeImagePath),
            RecipeImageFileName = InputSecurity.BuildSafeImageFileName(
                product.RecipeImageFileName?.Split('?')[0],
                recipeContentType,
                "recipe-image",
                maxLength: 140),
            RecipeImageBase64 = recipeImageBase64,
            FeatureTags = NormalizeTextList(product.FeatureTags, maxTextLength: 40, maxCount: 80),
            ProductKind = normalizedKind,
            IsSoldOut = !ProductCatalogProductKinds.IsOption(normalizedKind) && product.IsSoldOut,
            DistributorName = InputSecurity.NormalizePlainText(product.DistributorName, maxLength: 120),
            DistributorSiteUrl = InputSecurity.NormalizePlainText(product.DistributorSiteUrl, maxLength: 300),
            DistributorPhoneNumber = InputSecurity.NormalizePhoneNumberText(product.DistributorPhoneNumber),
            DistributorMemo = InputSecurity.NormalizePlainText(product.DistributorMemo, maxLength: 500, allowLineBreaks: true),
            OptionGroups = (product.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>())
                .Where(group => group is not null)
                .Take(40)
                .Select(NormalizeOptionGroup)
                .ToList(),
            ThemeImages = Array.Empty<ProductThemeImageSnapshot>(),
            BestImages = Array.Empty<ProductThemeImageSnapshot>(),
            SetComponents = (product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>())
                .Where(component => component is not null)
                .Take(100)
                .Select(NormalizeSetComponent)
                .Where(component => !string.IsNullOrWhiteSpace(component.ProductId) || !string.IsNullOrWhiteSpace(component.ProductName))
                .ToList(),
            PurchaseBonusMileageAmount = Math.Clamp(product.PurchaseBonusMileageAmount, 0, 100_000_000),
            PurchaseBonusMileageValidDays = Math.Clamp(product.PurchaseBonusMileageValidDays, 0, 3650),
            PurchaseBonusTimeMinutes = Math.Clamp(product.PurchaseBonusTimeMinutes, 0, 525600),
            PurchaseBonusTimePrice = Math.Clamp(product.PurchaseBonusTimePrice, 0, 100_000_000),
            PurchaseBonusTimeValidDays = Math.Clamp(product.PurchaseBonusTimeValidDays, 0, 3650),
            PurchasePrice = Math.Clamp(product.PurchasePrice, 0, 100_000_000)
        };
    }

    /// <summary>
    /// Builds the distributor list from up to 500 non-null explicit entries, followed by one
    /// candidate per normalized product. Entries are merged by name, ignoring case, and kept in
    /// first-seen order.
    /// </summary>
    private static IReadOnlyList<ProductDistributorSnapshot> NormalizeDistributors(
        IReadOnlyList<ProductDistributorSnapshot>? distributors,
        IEnumerable<ProductCatalogItemSnapshot> products)
    {
        var result = new List<ProductDistributorSnapshot>();
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // An entry whose normalized name is blank is ignored. For a repeated name, the first entry
        // keeps its non-blank fields, and only a blank site URL, phone number or memo is filled
        // from the later entry. For example, an explicit entry with no site URL picks up the URL
        // given on a product with the same name.
        void AddOrMerge(ProductDistributorSnapshot distributor)
        {
            var normalized = NormalizeDistributor(distributor);
            if (string.IsNullOrWhiteSpace(normalized.DistributorName))
            {
                return;
            }

            if (indexes.TryGetValue(normalized.DistributorName, out var index))
            {
                var current = result[index];
                result[index] = current with
                {
                    DistributorSiteUrl = string.IsNullOrWhiteSpace(current.DistributorSiteUrl) ? normalized.DistributorSiteUrl : current.DistributorSiteUrl,
                    DistributorPhoneNumber = string.IsNullOrWhiteSpace(current.DistributorPhoneNumber) ? normalized.DistributorPhoneNumber : current.DistributorPhoneNumber,
                    DistributorMemo = string.IsNullOrWhiteSpace(current.DistributorMemo) ? normalized.DistributorMemo : current.DistributorMemo
                };
                return;
            }

            // The index records the entry's position in result, so later duplicates can update it
            // in place.
            indexes[normalized.DistributorName] = result.Count;
            result.Add(normalized);
        }

        foreach (var distributor in (distributors ?? Array.Empty<ProductDistributorSnapshot>())
            .Where(distributor => distributor is not null)
            .Take(500))
        {
            AddOrMerge(distributor);
        }

        // Product details are merged after the explicit list, so explicit distributor values take
        // precedence over those entered on products.
        foreach (var product in products)
        {
            AddOrMerge(new ProductDistributorSnapshot(
                product.DistributorName,
                product.DistributorSiteUrl,
                product.DistributorPhoneNumber,
                product.DistributorMemo));
        }

        return result;
    }

    /// <summary>
    /// Uses the same per-field text rules that NormalizeProduct applies to a product's distributor
    /// fields, so explicit and product-derived values are normalized alike before merging.
    /// </summary>
    public static ProductDistributorSnapshot NormalizeDistributor(ProductDistributorSnapshot distributor)
    {
        return new ProductDistributorSnapshot(
            InputSecurity.NormalizePlainText(distributor.DistributorName, maxLength: 120),
            InputSecurity.NormalizePlainText(distributor.DistributorSiteUrl, maxLength: 300),
            InputSecurity.NormalizePhoneNumberText(distributor.DistributorPhoneNumber),
            InputSecurity.NormalizePlainText(distributor.DistributorMemo, maxLength: 500, allowLineBreaks: true));
    }

    /// <summary>
    /// Picks one usable legacy image. Only the first 10 non-null images are considered, before any
    /// filtering, so a usable eleventh image is never chosen. They are normalized, and those with
    /// neither a path nor valid base64 data are dropped; slide-style images are dropped too when
    /// requested.
    /// </summary>
    private static ProductThemeImageSnapshot? SelectLegacyLayoutImage(
        IReadOnlyList<ProductThemeImageSnapshot>? images,
        string preferredImageLayout,
        bool exactLayoutOnly = false,
        bool excludeSlideStyleImages = false)
    {
        var normalizedImages = (images ?? Array.Empty<ProductThemeImageSnapshot>())
            .Where(image => image is not null)
            .Take(10)
            .Select(NormalizeThemeImage)
            .Where(image => !string.IsNullOrWhiteSpace(image.ImagePath) || !string.IsNullOrWhiteSpace(image.ImageBase64))
            .Where(image => !excludeSlideStyleImages || !IsSlideStyleLegacyImage(image))
            .ToList();
        if (normalizedImages.Count == 0)
        {
            return null;
        }

        // With exactLayoutOnly, only an image matching the preferred layout counts, otherwise null
        // is returned. Without it, the fallback order is the preferred layout, then the nplay
        // layout, then the first remaining image.
        var preferred = normalizedImages.FirstOrDefault(image => IsSameImageLayout(image.Layout, preferredImageLayout));
        if (exactLayoutOnly)
        {
            return preferred;
        }

        return preferred
            ?? normalizedImages.FirstOrDefault(image => IsSameImageLayout(image.Layout, "nplay"))
            ?? normalizedImages[0];
    }

    /// <summary>
    /// An image counts as slide-style when its file name, the file-name part of its path, or its
    /// prompt contains any of the listed markers, ignoring case.
    /// </summary>
    private static bool IsSlideStyleLegacyImage(ProductThemeImageSnapshot image)
    {
        var candidates = new[]
        {
            image.ImageFileName ?? string.Empty,
            GetFileNameSafe(image.ImagePath),
            image.Prompt ?? string.Empty
        };
        return candidates.Any(marker =>
            marker.Contains("ai-slide", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("slide-image", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("slide-", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("슬라이드", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any exception from path parsing gives an empty string, so one malformed path cannot abort
    /// normalization. A null path also gives an empty string.
    /// </summary>
    private static string GetFileNameSafe(string path)
    {
        try
        {
            return Path.GetFileName(path ?? string.Empty) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Two layouts match when both resolve to the same image layout, ignoring case, so different
    /// names that resolve alike count as equal.
    /// </summary>
    private static bool IsSameImageLayout(string? left, string? right)
    {
        return string.Equals(
            ProductOrderLayouts.ResolveImageLayout(left),
            ProductOrderLayouts.ResolveImageLayout(right),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exposes the theme image rules to other code in the assembly for menu tile images.
    /// </summary>
    internal static ProductThemeImageSnapshot NormalizeMenuTileImage(ProductThemeImageSnapshot image) =>
        NormalizeThemeImage(image);

    /// <summary>
    /// The content type comes from the decoded bytes when the base64 data is valid. Otherwise it is
    /// derived from the declared content type and the file name.
    /// </summary>
    private static ProductThemeImageSnapshot NormalizeThemeImage(ProductThemeImageSnapshot image)
    {
        var normalizedBase64 = NormalizeImageBase64(image.ImageBase64, allowBmp: false, out var detectedContentType);
        var contentType = string.IsNullOrWhiteSpace(detectedContentType)
            ? InputSecurity.NormalizeImageContentType(image.ContentType, image.ImageFileName, allowBmp: false)
            : detectedContentType;
        // The file name is built with the content type before application/octet-stream is replaced
        // by image/png, while ContentType gets the replacement. GeneratedAtUtc becomes round-trip
        // UTC text, or empty when it cannot be parsed.
        return image with
        {
            Layout = ProductOrderLayouts.Normalize(image.Layout),
            ImagePath = NormalizeLocalPathText(image.ImagePath),
            ImageFileName = InputSecurity.BuildSafeImageFileName(image.ImageFileName, contentType, "theme-image"),
            ImageBase64 = normalizedBase64,
            ContentType = contentType == "application/octet-stream" ? "image/png" : contentType,
            GeneratedAtUtc = NormalizeTimestamp(image.GeneratedAtUtc),
            Prompt = InputSecurity.NormalizePlainText(image.Prompt, maxLength: 1200, allowLineBreaks: true)
        };
    }

    /// <summary>
    /// Clamps group quantities into 0..99 and keeps the maximum consistent with the option count
    /// and the minimum.
    /// </summary>
    private static ProductOptionGroupSnapshot NormalizeOptionGroup(ProductOptionGroupSnapshot group)
    {
        var normalizedMinRequiredQuantity = Math.Clamp(group.MinRequiredQuantity, 0, 99);
        // Counts every non-null option, before the 100-option cap applied to the list further
        // down.
        var normalizedOptionCount = (group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
            .Count(option => option is not null);
        var normalizedMaxSelectableQuantity = Math.Clamp(group.MaxSelectableQuantity, 0, 99);
        // A maximum of 0 stays 0 regardless of the minimum. A positive maximum is first capped at
        // the option count, when there are options, and then raised to at least the minimum. For
        // example, max 5, min 4 and 3 options give min(5,3)=3, then max(3,4)=4.
        if (normalizedMaxSelectableQuantity > 0)
        {
            if (normalizedOptionCount > 0)
            {
                normalizedMaxSelectableQuantity = Math.Min(normalizedMaxSelectableQuantity, normalizedOptionCount);
            }

            normalizedMaxSelectableQuantity = Math.Max(normalizedMaxSelectableQuantity, normalizedMinRequiredQuantity);
        }

        // At most 100 non-null options are kept. A blank option product ID stays blank instead of
        // getting a GUID, and each option's quantities are clamped into 0..99.
        return group with
        {
            GroupId = InputSecurity.NormalizeIdentifier(group.GroupId, maxLength: 80, fallback: Guid.NewGuid().ToString("N")),
            GroupName = InputSecurity.NormalizePlainText(group.GroupName, maxLength: 120),
            MinRequiredQuantity = normalizedMinRequiredQuantity,
            MaxSelectableQuantity = normalizedMaxSelectableQuantity,
            IsEnabled = group.IsEnabled,
            Options = (group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
                .Where(option => option is not null)
                .Take(100)
                .Select(option => option with
                {
                    ProductId = InputSecurity.NormalizeIdentifier(option.ProductId, maxLength: 80, fallback: ""),
                    ProductName = InputSecurity.NormalizePlainText(option.ProductName, maxLength: 120),
                    MinRequiredQuantity = Math.Clamp(option.MinRequiredQuantity, 0, 99),
                    MaxRequiredQuantity = Math.Clamp(option.MaxRequiredQuantity, 0, 99),
                    DiscountAmount = Math.Max(0, option.DiscountAmount)
                })
                .ToList()
        };
    }

    /// <summary>
    /// Quantity is forced into 1..999. Components left with neither ID nor name are removed by the
    /// caller after this runs.
    /// </summary>
    private static ProductSetComponentSnapshot NormalizeSetComponent(ProductSetComponentSnapshot component) =>
        component with
        {
            ProductId = InputSecurity.NormalizeIdentifier(component.ProductId, maxLength: 80, fallback: ""),
            ProductName = InputSecurity.NormalizePlainText(component.ProductName, maxLength: 120),
            Quantity = Math.Clamp(component.Quantity, 1, 999)
        };

    /// <summary>
    /// Normalizes one menu layout. Slide products are resolved first because the slide ID list may
    /// be rebuilt from them.
    /// </summary>
    private static ProductMenuLayoutSnapshot NormalizeMenuLayout(
        ProductMenuLayoutSnapshot layout,
        string preferredImageLayout)
    {
        var slideProducts = NormalizeSlideProducts(layout.SlideProducts, layout.SlideProductIds, preferredImageLayout);
        var slideProductIds = NormalizeTextList(layout.SlideProductIds, maxTextLength: 80, maxCount: 30);
        // When the layout has no usable slide IDs but does have slide products, the IDs are taken
        // from those products: non-blank, unique ignoring case, at most 30.
        if (slideProductIds.Count == 0 && slideProducts.Count > 0)
        {
            slideProductIds = slideProducts
                .Select(slideProduct => slideProduct.ProductId)
                .Where(productId => !string.IsNullOrWhiteSpace(productId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(30)
                .ToList();
        }

        var menuKey = ProductMenuLayoutKeys.Normalize(layout.MenuKey);
        // Best-banner data is always cleared here: IsBestBannerEnabled becomes false and
        // BestProductIds empty. Missing set flags default to true. Null set ID lists stay null, so
        // an unset list stays distinct from an empty one. Background images use the same
        // usable-image filter as legacy images.
        return layout with
        {
            MenuKey = menuKey,
            ProductIds = NormalizeTextList(layout.ProductIds, maxTextLength: 80, maxCount: 1000),
            ProductColumnCount = NormalizeProductMenuColumnCount(layout.ProductColumnCount),
            ProductRowCount = NormalizeProductMenuRowCount(layout.ProductRowCount, isBestMenu: false),
            IconKey = ProductMenuIconCatalog.NormalizeIconKey(layout.IconKey),
            BackgroundDescription = InputSecurity.NormalizePlainText(layout.BackgroundDescription, maxLength: 600, allowLineBreaks: true),
            BackgroundImages = (layout.BackgroundImages ?? Array.Empty<ProductThemeImageSnapshot>())
                .Where(image => image is not null)
                .Take(10)
                .Select(NormalizeThemeImage)
                .Where(image => !string.IsNullOrWhiteSpace(image.ImagePath) || !string.IsNullOrWhiteSpace(image.ImageBase64))
                .ToList(),
            SlideProductIds = slideProductIds,
            SlideProducts = slideProducts,
            IsSlideEnabled = layout.IsSlideEnabled,
            DisplayLayout = ProductMenuDisplayLayouts.Normalize(layout.DisplayLayout),
            IsBestBannerEnabled = false,
            IsSetRecommendationEnabled = layout.IsSetRecommendationEnabled ?? true,
            IsSetProductsEnabled = layout.IsSetProductsEnabled ?? true,
            SetProductIds = layout.SetProductIds is null
                ? null
                : NormalizeTextList(layout.SetProductIds, maxTextLength: 80, maxCount: 1000),
            SetRecommendationProductIds = layout.SetRecommendationProductIds is null
                ? null
                : NormalizeTextList(layout.SetRecommendationProductIds, maxTextLength: 80, maxCount: 1000),
            BestProductIds = Array.Empty<string>(),
            ContentBlockOrder = ProductMenuContentBlocks.Normalize(layout.ContentBlockOrder),
            Tiles = ProductMenuTileLayout.NormalizeTiles(layout.Tiles)
        };
    }

    /// <summary>
    /// Normalizes up to 300 non-null layouts and keeps one layout per menu key.
    /// </summary>
    private static IReadOnlyList<ProductMenuLayoutSnapshot> NormalizeMenuLayouts(
        IEnumerable<ProductMenuLayoutSnapshot>? layouts,
        string preferredImageLayout)
    {
        var normalizedLayouts = new List<ProductMenuLayoutSnapshot>();
        foreach (var layout in (layouts ?? Array.Empty<ProductMenuLayoutSnapshot>())
            .Where(layout => layout is not null)
            .Take(300)
            .Select(layout => NormalizeMenuLayout(layout, preferredImageLayout)))
        {
            var menuKey = (layout.MenuKey ?? string.Empty).Trim();
            // A layout whose normalized key is blank or equals best, ignoring case, is dropped
            // entirely.
            if (string.IsNullOrWhiteSpace(menuKey)
                || string.Equals(menuKey, "best", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A repeated key removes the earlier layout and appends the later one, so keys A, B, a
            // give B then a.
            var existingIndex = normalizedLayouts.FindIndex(item =>
                string.Equals(item.MenuKey, menuKey, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                normalizedLayouts.RemoveAt(existingIndex);
            }

            normalizedLayouts.Add(layout);
        }

        return normalizedLayouts;
    }

    /// <summary>
    /// Accepts only the six listed colors, compared in upper case and returned as canonical
    /// upper-case text. Any other value, including null or empty, maps to the default color.
    /// </summary>
    public static string NormalizeUnmannedScheduleColor(string? color)
    {
        return (color ?? "").ToUpperInvariant() switch
        {
            "#7C5CE0" => "#7C5CE0",
            "#0FA3A3" => "#0FA3A3",
            "#E8930C" => "#E8930C",
            "#E5527A" => "#E5527A",
            "#2E9E5B" => "#2E9E5B",
            "#5B6677" => "#5B6677",
            _ => "#4F6BED"
        };
    }

    /// <summary>
    /// Normalizes up to 40 non-null schedules. A schedule whose normalized ID repeats an earlier
    /// one, ignoring case, is skipped, so the first one wins.
    /// </summary>
    private static IReadOnlyList<ProductUnmannedScheduleSnapshot> NormalizeUnmannedSchedules(
        IEnumerable<ProductUnmannedScheduleSnapshot>? schedules)
    {
        var normalizedSchedules = new List<ProductUnmannedScheduleSnapshot>();
        foreach (var schedule in (schedules ?? Array.Empty<ProductUnmannedScheduleSnapshot>())
            .Where(schedule => schedule is not null)
            .Take(40))
        {
            var scheduleId = InputSecurity.NormalizeIdentifier(
                schedule.ScheduleId,
                maxLength: 80,
                fallback: Guid.NewGuid().ToString("N"));
            if (normalizedSchedules.Any(existing => string.Equals(existing.ScheduleId, scheduleId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The schedule-level start and end are obtained by packing them into one day schedule
            // with a fixed day label and reading them back, with 00:00 and 23:59 passed as the
            // fallbacks.
            var startTime = ProductSaleSchedule.GetSaleStartTime(
                ProductSaleSchedule.CreateDaySchedule("월", schedule.StartTime, schedule.EndTime),
                "00:00");
            var endTime = ProductSaleSchedule.GetSaleEndTime(
                ProductSaleSchedule.CreateDaySchedule("월", schedule.StartTime, schedule.EndTime),
                "23:59");
            // Each day string is rebuilt from its own day name and times, falling back to the
            // schedule-level times above, which is why those are resolved first. Blank results and
            // duplicates (ignoring case) are dropped, and at most 14 days are kept.
            var days = (schedule.Days ?? Array.Empty<string>())
                .Select(day => ProductSaleSchedule.CreateDaySchedule(
                    ProductSaleSchedule.GetDayName(day),
                    ProductSaleSchedule.GetSaleStartTime(day, startTime),
                    ProductSaleSchedule.GetSaleEndTime(day, endTime)))
                .Where(day => !string.IsNullOrWhiteSpace(day))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(14)
                .ToList();
            // A blank name gets the fixed default name, and the display color is limited to the
            // accepted set.
            normalizedSchedules.Add(schedule with
            {
                ScheduleId = scheduleId,
                Name = string.IsNullOrWhiteSpace(schedule.Name)
                    ? "무인시간"
                    : InputSecurity.NormalizePlainText(schedule.Name, maxLength: 80),
                StartTime = startTime,
                EndTime = endTime,
                Days = days,
                DisplayColor = NormalizeUnmannedScheduleColor(schedule.DisplayColor)
            });
        }

        return normalizedSchedules;
    }

    /// <summary>
    /// The changed quantity may be negative but is clamped into -1,000,000..1,000,000. Current
    /// stock is floored at zero.
    /// </summary>
    private static ProductInventoryHistorySnapshot NormalizeInventoryHistory(ProductInventoryHistorySnapshot history)
    {
        return history with
        {
            ChangedAtUtc = NormalizeTimestamp(history.ChangedAtUtc),
            ProductName = InputSecurity.NormalizePlainText(history.ProductName, maxLength: 120),
            ChangeType = InputSecurity.NormalizePlainText(history.ChangeType, maxLength: 40),
            ChangedQuantity = Math.Clamp(history.ChangedQuantity, -1_000_000, 1_000_000),
            CurrentStock = Math.Max(0, history.CurrentStock),
            Note = InputSecurity.NormalizePlainText(history.Note, maxLength: 500, allowLineBreaks: true)
        };
    }

    /// <summary>
    /// Explicit slide products take priority: up to 30 non-null entries with unique non-blank IDs,
    /// ignoring case, are kept, each reduced to at most one slide image.
    /// </summary>
    private static IReadOnlyList<ProductSlideProductSnapshot> NormalizeSlideProducts(
        IEnumerable<ProductSlideProductSnapshot>? slideProducts,
        IEnumerable<string>? legacyProductIds,
        string preferredImageLayout)
    {
        var normalizedSlideProducts = new List<ProductSlideProductSnapshot>();
        if (slideProducts is not null)
        {
            foreach (var slideProduct in slideProducts.Where(slideProduct => slideProduct is not null).Take(30))
            {
                var productId = InputSecurity.NormalizePlainText(slideProduct.ProductId, maxLength: 80);
                if (string.IsNullOrWhiteSpace(productId)
                    || normalizedSlideProducts.Any(existing => string.Equals(existing.ProductId, productId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                normalizedSlideProducts.Add(slideProduct with
                {
                    ProductId = productId,
                    Eyebrow = InputSecurity.NormalizePlainText(slideProduct.Eyebrow, maxLength: 80),
                    Title = InputSecurity.NormalizePlainText(slideProduct.Title, maxLength: 120),
                    Description = InputSecurity.NormalizePlainText(slideProduct.Description, maxLength: 400, allowLineBreaks: true),
                    SlideImages = SelectSingleSlideImage(slideProduct.SlideImages, preferredImageLayout)
                });
            }
        }

        // Legacy slide IDs are used only when no explicit slide product survives. Each one becomes
        // an entry with an empty eyebrow, title and description.
        if (normalizedSlideProducts.Count > 0 || legacyProductIds is null)
        {
            return normalizedSlideProducts;
        }

        foreach (var legacyProductId in NormalizeTextList(legacyProductIds, maxTextLength: 80, maxCount: 30))
        {
            if (normalizedSlideProducts.Any(existing => string.Equals(existing.ProductId, legacyProductId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            normalizedSlideProducts.Add(new ProductSlideProductSnapshot(legacyProductId, "", "", ""));
        }

        return normalizedSlideProducts;
    }

    /// <summary>
    /// Reduces slide images to at most one image, chosen by the non-exact fallback order, and
    /// overwrites its layout with the normalized preferred layout. Slide-style images are not
    /// excluded here.
    /// </summary>
    private static IReadOnlyList<ProductThemeImageSnapshot>? SelectSingleSlideImage(
        IReadOnlyList<ProductThemeImageSnapshot>? images,
        string preferredImageLayout)
    {
        var selectedImage = SelectLegacyLayoutImage(images, preferredImageLayout);
        if (selectedImage is null)
        {
            return Array.Empty<ProductThemeImageSnapshot>();
        }

        return
        [
            selectedImage with
            {
                Layout = ProductOrderLayouts.Normalize(preferredImageLayout)
            }
        ];
    }

    /// <summary>
    /// Shared list rule: null gives an empty list, each value is normalized to maxTextLength,
    /// blanks are dropped, and case-insensitive duplicates keep their first spelling. maxCount is
    /// applied after deduplication, so it counts unique values.
    /// </summary>
    private static IReadOnlyList<string> NormalizeTextList(
        IEnumerable<string>? values,
        int maxTextLength,
        int maxCount)
    {
        if (values is null)
        {
            return Array.Empty<string>();
        }

        return values
            .Select(value => InputSecurity.NormalizePlainText(value, maxLength: maxTextLength))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// Returns the input string unchanged when it decodes and passes raster image validation within
    /// 16,777,216 bytes; otherwise returns an empty string.
    /// </summary>
    private static string NormalizeImageBase64(string? imageBase64, bool allowBmp, out string detectedContentType)
    {
        // Set first, so the out value is empty on blank input and when decoding throws.
        detectedContentType = string.Empty;
        if (string.IsNullOrWhiteSpace(imageBase64))
        {
            return string.Empty;
        }

        try
        {
            var bytes = Convert.FromBase64String(imageBase64);
            return InputSecurity.TryValidateRasterImage(bytes, maxBytes: 16_777_216, allowBmp, out detectedContentType, out _)
                ? imageBase64
                : string.Empty;
        }
        catch
        {
            // Malformed base64 makes Convert.FromBase64String throw, and it is then handled like
            // an invalid image.
            return string.Empty;
        }
    }

    /// <summary>
    /// Paths are only normalized as plain text, capped at 500 characters.
    /// </summary>
    private static string NormalizeLocalPathText(string? path)
    {
        return InputSecurity.NormalizePlainText(path, maxLength: 500);
    }

    /// <summary>
    /// Parses with the invariant culture and round-trip kind, converts to UTC and writes ISO 8601
    /// round-trip text; null or unparsable input becomes empty. A value without a zone has
    /// unspecified kind, and ToUniversalTime treats it as local time.
    /// </summary>
    private static string NormalizeTimestamp(string? value)
    {
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }
}
