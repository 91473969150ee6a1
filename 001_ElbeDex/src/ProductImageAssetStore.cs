using System.Windows.Media.Imaging;

namespace ElbeDex;

/// <summary>
/// Content-addressed store of product images under StoragePaths.ProductImagesDirectory, shared by
/// the DB server (which keeps the catalogue's images here) and the clients (which cache downloads
/// here). An asset id is the SHA-256 of the image bytes plus the image extension; catalogues refer
/// to an asset by its reference (ReferencePrefix + id) instead of carrying inline base64.
/// </summary>
public static class ProductImageAssetStore
{
    public const string ReferencePrefix = "product-image-asset:";
    private const int MaxImageBytes = 16 * 1024 * 1024;
    private const int ThumbnailMaxPixels = 320;
    private static readonly Regex AssetIdPattern = new("^[0-9a-f]{64}\\.(png|jpg|webp|gif|bmp)$", RegexOptions.CultureInvariant);

    public static bool IsValidAssetId(string? assetId) => assetId is not null && AssetIdPattern.IsMatch(assetId);

    public static string CreateReference(string assetId) => ReferencePrefix + assetId;

    public static bool TryGetAssetIdFromReference(string? reference, out string assetId)
    {
        var text = (reference ?? string.Empty).Trim();
        assetId = text.StartsWith(ReferencePrefix, StringComparison.OrdinalIgnoreCase)
            ? text[ReferencePrefix.Length..].ToLowerInvariant()
            : string.Empty;
        return IsValidAssetId(assetId);
    }

    /// <summary>
    /// True when the path is a file of the asset folder named by an asset id.
    /// </summary>
    public static bool TryGetAssetIdFromLocalPath(string? path, out string assetId)
    {
        assetId = string.Empty;
        var text = (path ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(text);
            if (!string.Equals(
                    Path.GetDirectoryName(fullPath)?.TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(StoragePaths.ProductImagesDirectory).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            assetId = Path.GetFileName(fullPath).ToLowerInvariant();
            return IsValidAssetId(assetId);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            assetId = string.Empty;
            return false;
        }
    }

    public static string GetAssetPath(string assetId) => Path.Combine(StoragePaths.ProductImagesDirectory, assetId);

    /// <summary>
    /// Thumbnails are PNG files named after the asset's hash.
    /// </summary>
    public static string GetThumbnailAssetPath(string assetId)
        => Path.Combine(StoragePaths.ProductImageThumbnailsDirectory, Path.GetFileNameWithoutExtension(assetId) + ".png");

    public static string GetContentType(string assetId) => InputSecurity.NormalizeImageContentType(null, assetId, allowBmp: true);

    public static string CreateRequestPath(string assetId)
        => IsValidAssetId(assetId) ? "api/product-images/" + Uri.EscapeDataString(assetId) : string.Empty;

    public static string CreateThumbnailRequestPath(string assetId)
        => IsValidAssetId(assetId) ? "api/product-images/" + Uri.EscapeDataString(assetId) + "/thumbnail" : string.Empty;

    /// <summary>
    /// Validates the bytes as a raster image, stores them under their asset id (an existing file is
    /// kept) and returns the asset reference with a safe file name and the detected type.
    /// </summary>
    public static ProductImageUploadResult SaveImageBytes(
        byte[] bytes,
        string? imageFileName,
        string? contentType,
        bool allowBmp,
        string fallbackName)
    {
        if (!InputSecurity.TryValidateRasterImage(bytes, MaxImageBytes, allowBmp, out var detectedContentType, out var error))
        {
            throw new InvalidDataException(error);
        }

        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var assetId = hash + InputSecurity.GetImageExtension(detectedContentType, null, allowBmp: true);
        Directory.CreateDirectory(StoragePaths.ProductImagesDirectory);
        SettingsFileStore.TryCreateFileOnce(GetAssetPath(assetId), bytes);
        return new ProductImageUploadResult(
            CreateReference(assetId),
            InputSecurity.BuildSafeImageFileName(imageFileName, detectedContentType, fallbackName, 140, allowBmp),
            detectedContentType,
            hash,
            bytes.Length);
    }

    public static bool TryEnsureThumbnailForAsset(string assetId, out string thumbnailPath)
    {
        thumbnailPath = IsValidAssetId(assetId) ? GetThumbnailAssetPath(assetId) : string.Empty;
        if (thumbnailPath.Length == 0)
        {
            return false;
        }

        if (File.Exists(thumbnailPath))
        {
            return true;
        }

        var assetPath = GetAssetPath(assetId);
        return File.Exists(assetPath) && TryWriteThumbnail(File.ReadAllBytes(assetPath), thumbnailPath);
    }

    /// <summary>
    /// Makes a thumbnail for an image file outside the store, keyed by the hash of its bytes.
    /// </summary>
    public static bool TryEnsureThumbnailForLocalImage(string path, bool allowBmp, out string thumbnailPath)
    {
        thumbnailPath = string.Empty;
        if (TryGetAssetIdFromLocalPath(path, out var assetId))
        {
            return TryEnsureThumbnailForAsset(assetId, out thumbnailPath);
        }

        if (!InputSecurity.TryReadRasterImageFile(path, MaxImageBytes, allowBmp, out var bytes, out _, out _))
        {
            return false;
        }

        thumbnailPath = Path.Combine(
            StoragePaths.ProductImageThumbnailsDirectory,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + ".png");
        return File.Exists(thumbnailPath) || TryWriteThumbnail(bytes, thumbnailPath);
    }

    /// <summary>
    /// Stores a thumbnail fetched from the server when the bytes are a valid image.
    /// </summary>
    public static bool TrySaveThumbnailBytes(string assetId, byte[] bytes, out string thumbnailPath)
    {
        thumbnailPath = string.Empty;
        if (!IsValidAssetId(assetId) ||
            !InputSecurity.TryValidateRasterImage(bytes, MaxImageBytes, true, out _, out _))
        {
            return false;
        }

        thumbnailPath = GetThumbnailAssetPath(assetId);
        Directory.CreateDirectory(StoragePaths.ProductImageThumbnailsDirectory);
        SettingsFileStore.TryCreateFileOnce(thumbnailPath, bytes);
        return File.Exists(thumbnailPath);
    }

    /// <summary>
    /// Makes the missing thumbnails of every stored asset.
    /// </summary>
    public static ProductImageThumbnailRegenerationResult EnsureThumbnailsForExistingAssets()
    {
        int total = 0, regenerated = 0, failed = 0;
        if (!Directory.Exists(StoragePaths.ProductImagesDirectory))
        {
            return new ProductImageThumbnailRegenerationResult(0, 0, 0);
        }

        foreach (var path in Directory.EnumerateFiles(StoragePaths.ProductImagesDirectory))
        {
            var assetId = Path.GetFileName(path).ToLowerInvariant();
            if (!IsValidAssetId(assetId))
            {
                continue;
            }

            total++;
            if (File.Exists(GetThumbnailAssetPath(assetId)))
            {
                continue;
            }

            if (TryEnsureThumbnailForAsset(assetId, out _))
            {
                regenerated++;
            }
            else
            {
                failed++;
            }
        }

        return new ProductImageThumbnailRegenerationResult(total, regenerated, failed);
    }

    /// <summary>
    /// Moves inline base64 images and images given as local file paths into the store, replacing
    /// them with asset references. changed tells whether any image was moved; an image that cannot
    /// be stored is left as it was.
    /// </summary>
    public static ProductCatalogSnapshot ExternalizeCatalogImages(ProductCatalogSnapshot catalog, out bool changed)
    {
        var anyChanged = false;
        var result = MapCatalogImages(catalog, image =>
        {
            if (TryGetAssetIdFromReference(image.ImagePath, out _))
            {
                return image;
            }

            try
            {
                byte[]? bytes = null;
                if (TryGetAssetIdFromLocalPath(image.ImagePath, out var localAssetId))
                {
                    anyChanged = true;
                    return image with { ImagePath = CreateReference(localAssetId), ImageBase64 = string.Empty, ContentType = GetContentType(localAssetId) };
                }

                if (!string.IsNullOrWhiteSpace(image.ImageBase64))
                {
                    bytes = Convert.FromBase64String(image.ImageBase64);
                }
                else if (!string.IsNullOrWhiteSpace(image.ImagePath) &&
                         InputSecurity.TryReadRasterImageFile(image.ImagePath, MaxImageBytes, true, out var fileBytes, out _, out _))
                {
                    bytes = fileBytes;
                }

                if (bytes is null)
                {
                    return image;
                }

                var saved = SaveImageBytes(bytes, image.ImageFileName, image.ContentType, true, "product-image");
                anyChanged = true;
                return image with
                {
                    ImagePath = saved.ImagePath,
                    ImageFileName = saved.ImageFileName,
                    ImageBase64 = string.Empty,
                    ContentType = saved.ContentType
                };
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                return image;
            }
        });
        changed = anyChanged;
        return result;
    }

    public static void EnsureCatalogImageThumbnails(ProductCatalogSnapshot catalog)
    {
        foreach (var assetId in GetReferencedAssetIds(catalog))
        {
            TryEnsureThumbnailForAsset(assetId, out _);
        }
    }

    /// <summary>
    /// Deletes the files of the asset folder that are not named by an asset id (images saved there
    /// under their own names before the store existed) once the catalogue no longer names them.
    /// Assets are kept: other screens (kiosk board, banners) refer to them as well.
    /// </summary>
    public static void PruneUnreferencedLocalProductImages(ProductCatalogSnapshot catalog)
    {
        if (!Directory.Exists(StoragePaths.ProductImagesDirectory))
        {
            return;
        }

        var referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        MapCatalogImages(catalog, image =>
        {
            if (!string.IsNullOrWhiteSpace(image.ImagePath) && !TryGetAssetIdFromReference(image.ImagePath, out _))
            {
                try
                {
                    referencedPaths.Add(Path.GetFullPath(image.ImagePath.Trim()));
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                }
            }

            return image;
        });

        foreach (var path in Directory.EnumerateFiles(StoragePaths.ProductImagesDirectory))
        {
            if (!IsValidAssetId(Path.GetFileName(path).ToLowerInvariant()) &&
                !referencedPaths.Contains(Path.GetFullPath(path)))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static IReadOnlyList<string> GetReferencedAssetIds(ProductCatalogSnapshot catalog)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        MapCatalogImages(catalog, image =>
        {
            if (TryGetAssetIdFromReference(image.ImagePath, out var assetId))
            {
                ids.Add(assetId);
            }

            return image;
        });
        return ids.ToList();
    }

    /// <summary>
    /// Applies map to every image of the catalogue: product, recipe, theme and best images, and the
    /// background, slide, tile and banner images of both menu layout lists.
    /// </summary>
    private static ProductCatalogSnapshot MapCatalogImages(
        ProductCatalogSnapshot catalog,
        Func<ProductThemeImageSnapshot, ProductThemeImageSnapshot> map)
    {
        IReadOnlyList<ProductThemeImageSnapshot>? MapList(IReadOnlyList<ProductThemeImageSnapshot>? images)
            => images?.Select(image => image is null ? image! : map(image)).ToArray();

        IReadOnlyList<ProductMenuLayoutSnapshot>? MapLayouts(IReadOnlyList<ProductMenuLayoutSnapshot>? layouts)
            => layouts?.Select(layout => layout is null ? layout! : layout with
            {
                BackgroundImages = MapList(layout.BackgroundImages),
                SlideProducts = layout.SlideProducts?
                    .Select(slide => slide is null ? slide! : slide with { SlideImages = MapList(slide.SlideImages) })
                    .ToArray(),
                Tiles = layout.Tiles?
                    .Select(tile => tile is null ? tile! : tile with
                    {
                        Images = tile.Images?
                            .Select(entry => entry?.Image is null ? entry! : entry with { Image = map(entry.Image) })
                            .ToArray(),
                        Banner = tile.Banner is null ? null : tile.Banner with { Slides = MapList(tile.Banner.Slides) ?? [] }
                    })
                    .ToArray()
            }).ToArray();

        return catalog with
        {
            Products = (catalog.Products ?? []).Select(product =>
            {
                if (product is null)
                {
                    return product!;
                }

                var image = map(new ProductThemeImageSnapshot("product", product.ImagePath ?? string.Empty, product.ImageFileName ?? string.Empty, product.ImageBase64 ?? string.Empty, string.Empty));
                var recipe = map(new ProductThemeImageSnapshot("recipe", product.RecipeImagePath ?? string.Empty, product.RecipeImageFileName ?? string.Empty, product.RecipeImageBase64 ?? string.Empty, string.Empty));
                return product with
                {
                    ImagePath = image.ImagePath,
                    ImageFileName = image.ImageFileName,
                    ImageBase64 = image.ImageBase64,
                    RecipeImagePath = recipe.ImagePath,
                    RecipeImageFileName = recipe.ImageFileName,
                    RecipeImageBase64 = recipe.ImageBase64,
                    ThemeImages = MapList(product.ThemeImages),
                    BestImages = MapList(product.BestImages)
                };
            }).ToArray(),
            ProductMenuLayouts = MapLayouts(catalog.ProductMenuLayouts),
            UnmannedProductMenuLayouts = MapLayouts(catalog.UnmannedProductMenuLayouts)
        };
    }

    /// <summary>
    /// Scales the image down to at most ThumbnailMaxPixels on its longer side and writes it as
    /// PNG; false when the bytes cannot be decoded here.
    /// </summary>
    private static bool TryWriteThumbnail(byte[] imageBytes, string thumbnailPath)
    {
        try
        {
            using var input = new MemoryStream(imageBytes);
            var frame = BitmapDecoder.Create(input, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            var scale = Math.Min(1.0, ThumbnailMaxPixels / (double)Math.Max(1, Math.Max(frame.PixelWidth, frame.PixelHeight)));
            BitmapSource thumbnail = scale < 1.0
                ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale))
                : frame;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using var output = new MemoryStream();
            encoder.Save(output);
            Directory.CreateDirectory(StoragePaths.ProductImageThumbnailsDirectory);
            SettingsFileStore.TryCreateFileOnce(thumbnailPath, output.ToArray());
            return File.Exists(thumbnailPath);
        }
        catch
        {
            return false;
        }
    }
}
