using System.IO;

namespace ElbeDex;

/// <summary>
/// The product pictures a reward notice shows beside its text: one entry per product reward, with
/// the catalog image inlined so the seat needs no access to the store's image folder.
/// </summary>
public static class RewardGrantChatImages
{
    public const int MaxProducts = 10;
    public const int MaxImageBytes = 512 * 1024;
    private const int MaxQuantity = 999;

    public static IReadOnlyList<RewardGrantChatProductSnapshot> CreateProducts(
        IReadOnlyList<MarketingRewardPayoutSnapshot> payouts,
        ProductCatalogSnapshot? catalog)
    {
        var products = (catalog?.Products ?? Array.Empty<ProductCatalogItemSnapshot>())
            .Where(product => product is not null && !string.IsNullOrWhiteSpace(product.ProductId))
            .GroupBy(product => product.ProductId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return NormalizeProducts((payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>())
            .Where(payout => string.Equals(MarketingRewardTypes.Normalize(payout.RewardType), "product", StringComparison.OrdinalIgnoreCase))
            .Select(payout =>
            {
                products.TryGetValue((payout.ProductId ?? string.Empty).Trim(), out var product);
                var name = !string.IsNullOrWhiteSpace(payout.ProductName) ? payout.ProductName
                    : !string.IsNullOrWhiteSpace(product?.ProductName) ? product.ProductName
                    : payout.RewardName;
                return new RewardGrantChatProductSnapshot(
                    payout.ProductId ?? string.Empty,
                    name ?? string.Empty,
                    Math.Max(1, Math.Max(payout.Quantity, payout.Amount)),
                    ReadImageBase64(product));
            })
            .ToList());
    }

    /// <summary>
    /// Keeps at most MaxProducts named entries; an image that is not a valid raster picture within
    /// MaxImageBytes is dropped, and its content type is the one detected from the bytes.
    /// </summary>
    public static IReadOnlyList<RewardGrantChatProductSnapshot> NormalizeProducts(
        IReadOnlyList<RewardGrantChatProductSnapshot>? products)
    {
        return (products ?? Array.Empty<RewardGrantChatProductSnapshot>())
            .Where(product => product is not null)
            .Select(product =>
            {
                var image = (product.ImageBase64 ?? string.Empty).Trim();
                var contentType = string.Empty;
                try
                {
                    if (image.Length == 0
                        || !InputSecurity.TryValidateRasterImage(Convert.FromBase64String(image), MaxImageBytes, false, out contentType, out _))
                    {
                        image = string.Empty;
                    }
                }
                catch (FormatException)
                {
                    image = string.Empty;
                }

                return new RewardGrantChatProductSnapshot(
                    InputSecurity.NormalizeIdentifier(product.ProductId, 80, string.Empty),
                    InputSecurity.NormalizePlainText(product.ProductName, 120, false),
                    Math.Clamp(product.Quantity, 1, MaxQuantity),
                    image,
                    image.Length == 0 ? "image/jpeg" : contentType);
            })
            .Where(product => product.ProductName.Length > 0)
            .Take(MaxProducts)
            .ToList();
    }

    /// <summary>The inline catalog image, else the thumbnail of the stored image asset.</summary>
    private static string ReadImageBase64(ProductCatalogItemSnapshot? product)
    {
        if (product is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(product.ImageBase64))
        {
            return product.ImageBase64.Trim();
        }

        return ProductImageAssetStore.TryGetAssetIdFromReference(product.ImagePath, out var assetId)
            && ProductImageAssetStore.TryEnsureThumbnailForAsset(assetId, out var thumbnailPath)
            ? Convert.ToBase64String(File.ReadAllBytes(thumbnailPath))
            : string.Empty;
    }
}
