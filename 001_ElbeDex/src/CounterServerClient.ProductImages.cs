/*
 * Turns product, menu, theme and kiosk equipment images into a form ready to send to the counter
 * server, turns server asset references back into local files, and wraps several JSON save and
 * send calls. On the upload path, UploadProductImage reuses known asset references, reads bytes
 * from a local file or base64, validates them, posts them to api/product-images and remembers the
 * result in a lock-guarded cache keyed by file identity. On the materialize path, asset references
 * become local file paths, and a missing file is downloaded under ProductImageDownloadGate; any
 * failure falls back to the trimmed input fields. Each HTTP call goes through Send and blocks on
 * GetAwaiter().GetResult(), and caches are invalidated only after the server accepts a change.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Applies an image transform (upload or materialize) to every tile and returns new tile
    /// records. The input is not changed. A null sequence yields null rather than an empty list, so
    /// callers can tell "no tiles" apart from "zero tiles".
    /// </summary>
    private static IReadOnlyList<ProductMenuTileSnapshot>? TransformMenuTileImages(
        IEnumerable<ProductMenuTileSnapshot>? tiles,
        Func<IEnumerable<ProductThemeImageSnapshot>?, IReadOnlyList<ProductThemeImageSnapshot>> transform)
    {
        if (tiles is null)
        {
            return null;
        }

        var normalized = new List<ProductMenuTileSnapshot>();
        // Null tiles are dropped, so the output can be shorter than the input.
        foreach (var tile in tiles.Where(item => item is not null))
        {
            var banner = tile.Banner;
            // A tile with a banner is handled as a banner only: its own Images are discarded and
            // its product links are cleared below.
            if (banner is not null)
            {
                var normalizedBanner = ProductMenuBannerDefaults.Normalize(banner);
                // If the banner normalizes to null, the whole tile is dropped, because the
                // continue below skips the plain-tile branch.
                if (normalizedBanner is not null)
                {
                    normalized.Add(tile with
                    {
                        ProductId = string.Empty,
                        SlideProductIds = null,
                        Images = null,
                        Banner = normalizedBanner with
                        {
                            Slides = transform(normalizedBanner.Slides)
                        }
                    });
                }
                // Needed so a banner tile is never added a second time by the plain-image branch.
                continue;
            }

            // For a plain tile, image entries whose Image is null are removed. Each remaining
            // image is sent through the transform as a one-element list and element [0] is taken,
            // so this relies on the transform returning one output per non-null input.
            normalized.Add(tile with
            {
                Images = tile.Images?
                    .Where(entry => entry is not null && entry.Image is not null)
                    .Select(entry => entry with
                    {
                        Image = transform([entry.Image!])[0]
                    })
                    .ToArray()
            });
        }

        return normalized;
    }

    /// <summary>
    /// Uploads the slide images of every slide product and keeps each record's other fields through
    /// `with`. Null entries are skipped, and a null input returns null. An upload exception from
    /// UploadThemeImages propagates and aborts the whole call.
    /// </summary>
    private IReadOnlyList<ProductSlideProductSnapshot>? UploadSlideProductImages(IEnumerable<ProductSlideProductSnapshot>? slideProducts)
    {
        if (slideProducts is null)
        {
            return null;
        }

        var normalized = new List<ProductSlideProductSnapshot>();
        foreach (var slideProduct in slideProducts)
        {
            if (slideProduct is null)
            {
                continue;
            }

            normalized.Add(slideProduct with
            {
                SlideImages = UploadThemeImages(slideProduct.SlideImages)
            });
        }

        return normalized;
    }

    /// <summary>
    /// Mirror of UploadSlideProductImages for the download direction. Because
    /// MaterializeThemeImages uses the catching variant, one bad image does not stop the rest.
    /// </summary>
    private IReadOnlyList<ProductSlideProductSnapshot>? MaterializeSlideProductImages(IEnumerable<ProductSlideProductSnapshot>? slideProducts)
    {
        if (slideProducts is null)
        {
            return null;
        }

        var normalized = new List<ProductSlideProductSnapshot>();
        foreach (var slideProduct in slideProducts)
        {
            if (slideProduct is null)
            {
                continue;
            }

            normalized.Add(slideProduct with
            {
                SlideImages = MaterializeThemeImages(slideProduct.SlideImages)
            });
        }

        return normalized;
    }

    /// <summary>
    /// Uploads each non-null theme image with BMP disallowed and "theme-image" as the fallback
    /// name. Only the four transfer fields are replaced, so any other fields of the snapshot
    /// survive. A server rejection throws out of this method.
    /// </summary>
    private IReadOnlyList<ProductThemeImageSnapshot>? UploadThemeImages(IEnumerable<ProductThemeImageSnapshot>? images)
    {
        if (images is null)
        {
            return null;
        }

        var normalized = new List<ProductThemeImageSnapshot>();
        foreach (var image in images)
        {
            if (image is null)
            {
                continue;
            }

            var uploaded = UploadProductImage(
                image.ImagePath,
                image.ImageFileName,
                image.ImageBase64,
                image.ContentType,
                allowBmp: false,
                fallbackName: "theme-image");
            normalized.Add(image with
            {
                ImagePath = uploaded.ImagePath,
                ImageFileName = uploaded.ImageFileName,
                ImageBase64 = uploaded.ImageBase64,
                ContentType = uploaded.ContentType
            });
        }

        return normalized;
    }

    /// <summary>
    /// Resolves each non-null theme image to a local file where possible. It uses
    /// TryMaterializeProductImage, so an individual failure returns the image's own trimmed fields
    /// instead of throwing.
    /// </summary>
    private IReadOnlyList<ProductThemeImageSnapshot>? MaterializeThemeImages(IEnumerable<ProductThemeImageSnapshot>? images)
    {
        if (images is null)
        {
            return null;
        }

        var normalized = new List<ProductThemeImageSnapshot>();
        foreach (var image in images)
        {
            if (image is null)
            {
                continue;
            }

            var materialized = TryMaterializeProductImage(
                image.ImagePath,
                image.ImageFileName,
                image.ImageBase64,
                image.ContentType,
                allowBmp: false,
                fallbackName: "theme-image");
            normalized.Add(image with
            {
                ImagePath = materialized.ImagePath,
                ImageFileName = materialized.ImageFileName,
                ImageBase64 = materialized.ImageBase64,
                ContentType = materialized.ContentType
            });
        }

        return normalized;
    }

    /// <summary>
    /// Wraps MaterializeProductImage so that any exception, including a failed download or
    /// undecodable base64, returns the original fields. The path and file name are trimmed, base64
    /// becomes empty if it was null, and the content type is normalized. The fallbackName is not
    /// used on this path.
    /// </summary>
    private ImageTransferFields TryMaterializeProductImage(
        string? imagePath,
        string? imageFileName,
        string? imageBase64,
        string? contentType,
        bool allowBmp,
        string fallbackName)
    {
        try
        {
            return MaterializeProductImage(imagePath, imageFileName, imageBase64, contentType, allowBmp, fallbackName);
        }
        catch
        {
            var safeFileName = (imageFileName ?? string.Empty).Trim();
            var safeContentType = InputSecurity.NormalizeImageContentType(contentType, safeFileName, allowBmp);
            return new ImageTransferFields(
                (imagePath ?? string.Empty).Trim(),
                safeFileName,
                imageBase64 ?? string.Empty,
                safeContentType);
        }
    }

    /// <summary>
    /// Produces the transfer fields the server should store for one image. An existing asset
    /// reference is kept as-is. Otherwise the bytes come from a local file, or from base64 when the
    /// path is blank or the file is missing, and are uploaded once per unchanged file. Data that is
    /// unusable is returned unchanged, and a server failure throws.
    /// </summary>
    private ImageTransferFields UploadProductImage(
        string? imagePath,
        string? imageFileName,
        string? imageBase64,
        string? contentType,
        bool allowBmp,
        string fallbackName)
    {
        var safeImagePath = (imagePath ?? string.Empty).Trim();
        var safeFileName = (imageFileName ?? string.Empty).Trim();
        var safeImageBase64 = imageBase64 ?? string.Empty;
        // This content type is provisional. Both validation calls below overwrite it through their
        // out parameter.
        var safeContentType = InputSecurity.NormalizeImageContentType(contentType, safeFileName, allowBmp);

        // No bytes are sent when there is no base64 and the path already names an asset, either as
        // a reference or as a local asset-store path. The reference form is returned with base64
        // cleared, and the stored content type replaces the declared one.
        if (string.IsNullOrWhiteSpace(safeImageBase64) &&
            (ProductImageAssetStore.TryGetAssetIdFromReference(safeImagePath, out var existingAssetId) ||
             ProductImageAssetStore.TryGetAssetIdFromLocalPath(safeImagePath, out existingAssetId)))
        {
            // Thumbnail creation is best-effort; its result is ignored.
            ProductImageAssetStore.TryEnsureThumbnailForAsset(existingAssetId, out _);
            var existingContentType = ProductImageAssetStore.GetContentType(existingAssetId);
            return new ImageTransferFields(
                ProductImageAssetStore.CreateReference(existingAssetId),
                NormalizeImageFileName(safeFileName, safeImagePath, existingContentType, fallbackName, allowBmp),
                string.Empty,
                existingContentType);
        }

        byte[]? imageBytes = null;
        // A path that exists on disk takes precedence. Base64 is considered only when the path is
        // blank or does not exist. The same 16777216 value is passed to every raster check in this
        // file.
        if (!string.IsNullOrWhiteSpace(safeImagePath) && File.Exists(safeImagePath))
        {
            // Because safeContentType is an out argument here, it is replaced by whatever the read
            // reports, even when the read fails.
            if (InputSecurity.TryReadRasterImageFile(
                    safeImagePath,
                    16777216,
                    allowBmp,
                    out var fileBytes,
                    out safeContentType,
                    out _))
            {
                imageBytes = fileBytes;
                // A blank file name is taken from the path, for example "C:\img\a.png" gives
                // "a.png".
                safeFileName = string.IsNullOrWhiteSpace(safeFileName) ? Path.GetFileName(safeImagePath) : safeFileName;
            }
        }
        else if (!string.IsNullOrWhiteSpace(safeImageBase64))
        {
            try
            {
                // Malformed base64 throws FormatException, which the catch below turns into "no
                // bytes".
                imageBytes = Convert.FromBase64String(safeImageBase64);
                if (!InputSecurity.TryValidateRasterImage(
                        imageBytes,
                        16777216,
                        allowBmp,
                        out safeContentType,
                        out _))
                {
                    imageBytes = null;
                }
            }
            catch
            {
                imageBytes = null;
            }
        }

        // Nothing decodable or valid: the caller's snapshot keeps its path and base64 as they
        // were, so no data is lost.
        if (imageBytes is null)
        {
            return new ImageTransferFields(safeImagePath, safeFileName, safeImageBase64, safeContentType);
        }

        try
        {
            // This local copy is made before the cache check, so a cache hit still writes to the
            // asset store.
            ProductImageAssetStore.SaveImageBytes(
                imageBytes,
                string.IsNullOrWhiteSpace(safeFileName) ? Path.GetFileName(safeImagePath) : safeFileName,
                safeContentType,
                allowBmp,
                fallbackName);
        }
        catch
        {
            // Upload cache persistence is best-effort; the server save below is authoritative.
        }

        // The key is empty for base64-only images and for paths that are not files, so those are
        // uploaded on every save. Example: a 2048-byte file C:\img\a.png gives
        // "C:\img\a.png|2048|<ticks>|2048|False", and editing the file changes the ticks and
        // therefore the key.
        var localCacheKey = CreateLocalImageCacheKey(safeImagePath, imageBytes.Length, allowBmp);
        // A hit returns the earlier server result and skips the POST entirely.
        if (TryGetUploadedProductImage(localCacheKey, out var cached))
        {
            return cached;
        }

        var uploadFileName = NormalizeImageFileName(safeFileName, safeImagePath, safeContentType, fallbackName, allowBmp);
        var request = new ProductImageUploadRequest(
            uploadFileName,
            safeContentType,
            Convert.ToBase64String(imageBytes),
            allowBmp);
        // Allows the upload one minute and blocks the calling thread until it finishes.
        using var response = Send(client =>
            client.PostAsJsonAsync("api/product-images", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(1));
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The exception carries the server's error body and propagates through
            // UploadThemeImages or UploadKioskBoardImages, so the enclosing save stops before its
            // own PUT.
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"상품 이미지를 서버에 업로드하지 못했습니다.",
                error));
        }

        var result = response.Content.ReadFromJsonAsync<ProductImageUploadResult>(SerializerOptions).GetAwaiter().GetResult()
                     ?? throw new InvalidOperationException("The server did not return a product image upload result.");
        // The server's reference and file name replace the local ones. Base64 is emptied so the
        // later save payload carries no image bytes.
        var assetResult = new ImageTransferFields(
            result.ImagePath,
            result.ImageFileName,
            string.Empty,
            result.ContentType);
        // Only successful uploads are remembered, so a failed upload is retried on the next save.
        RememberUploadedProductImage(localCacheKey, assetResult);
        return assetResult;
    }

    /// <summary>
    /// A blank key never matches. The lock is required because the dictionary is shared by every
    /// call on this client instance.
    /// </summary>
    private bool TryGetUploadedProductImage(
        string localCacheKey,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ImageTransferFields? fields)
    {
        fields = null;
        if (string.IsNullOrWhiteSpace(localCacheKey))
        {
            return false;
        }

        lock (_uploadedProductImageCacheGate)
        {
            return _uploadedProductImagesByLocalKey.TryGetValue(localCacheKey, out fields);
        }
    }

    /// <summary>
    /// A blank key is not stored, which keeps base64-only uploads out of the cache. An existing key
    /// is overwritten, and trimming runs inside the same lock.
    /// </summary>
    private void RememberUploadedProductImage(string localCacheKey, ImageTransferFields fields)
    {
        if (string.IsNullOrWhiteSpace(localCacheKey))
        {
            return;
        }

        lock (_uploadedProductImageCacheGate)
        {
            _uploadedProductImagesByLocalKey[localCacheKey] = fields;
            TrimUploadedProductImageCache();
        }
    }

    /// <summary>
    /// Converts transfer fields into a locally renderable image. An asset reference is resolved to
    /// its asset-store file, downloading it if absent. Embedded base64 without a reference is saved
    /// into the asset store. Anything else is returned trimmed and unchanged.
    /// </summary>
    private ImageTransferFields MaterializeProductImage(
        string? imagePath,
        string? imageFileName,
        string? imageBase64,
        string? contentType,
        bool allowBmp,
        string fallbackName)
    {
        var safeImagePath = (imagePath ?? string.Empty).Trim();
        var safeFileName = (imageFileName ?? string.Empty).Trim();
        var safeImageBase64 = imageBase64 ?? string.Empty;
        var safeContentType = InputSecurity.NormalizeImageContentType(contentType, safeFileName, allowBmp);
        // Only the reference form counts here. A local asset path is not treated as a reference,
        // unlike in UploadProductImage.
        if (!ProductImageAssetStore.TryGetAssetIdFromReference(safeImagePath, out var assetId))
        {
            if (!string.IsNullOrWhiteSpace(safeImageBase64))
            {
                try
                {
                    var result = ProductImageAssetStore.SaveImageBytes(
                        Convert.FromBase64String(safeImageBase64),
                        string.IsNullOrWhiteSpace(safeFileName) ? Path.GetFileName(safeImagePath) : safeFileName,
                        safeContentType,
                        allowBmp,
                        fallbackName);
                    // The saved local path is used only if the save produced a parseable
                    // reference. Otherwise the code falls through to returning the embedded
                    // base64.
                    if (ProductImageAssetStore.TryGetAssetIdFromReference(result.ImagePath, out var savedAssetId))
                    {
                        var savedPath = ProductImageAssetStore.GetAssetPath(savedAssetId);
                        return new ImageTransferFields(
                            File.Exists(savedPath) ? savedPath : safeImagePath,
                            result.ImageFileName,
                            string.Empty,
                            result.ContentType);
                    }
                }
                catch
                {
                    // Fall back to the embedded transfer value if local validation fails.
                }
            }
            // Reached when there is no base64, when the save yields no reference, or when decoding
            // or saving threw.
            return new ImageTransferFields(safeImagePath, safeFileName, safeImageBase64, safeContentType);
        }

        // Content type comes from the asset store for this ID, not from the declared value.
        var remoteContentType = ProductImageAssetStore.GetContentType(assetId);
        var localPath = ProductImageAssetStore.GetAssetPath(assetId);
        // Double-checked: the outer test avoids locking when the file exists. The inner test stops
        // a second thread from downloading a file that the lock holder has just written. The gate
        // serializes all downloads, not one per asset.
        if (!File.Exists(localPath))
        {
            lock (ProductImageDownloadGate)
            {
                if (!File.Exists(localPath))
                {
                    DownloadProductImageAsset(assetId, localPath, allowBmp);
                }
            }
        }

        // If the download was skipped or rejected, the original reference string is returned as
        // the path.
        return new ImageTransferFields(
            File.Exists(localPath) ? localPath : safeImagePath,
            NormalizeImageFileName(safeFileName, localPath, remoteContentType, fallbackName, allowBmp),
            string.Empty,
            remoteContentType);
    }

    /// <summary>
    /// Fetches the full image for an asset and writes it to localPath. A blank request path does
    /// nothing. A non-success status throws, which TryMaterializeProductImage catches. Bytes that
    /// fail raster validation are discarded without error.
    /// </summary>
    private void DownloadProductImageAsset(string assetId, string localPath, bool allowBmp)
    {
        var requestPath = ProductImageAssetStore.CreateRequestPath(assetId);
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            return;
        }

        using var response = Send(client =>
            client.GetAsync(requestPath).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(1));
        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        if (!InputSecurity.TryValidateRasterImage(bytes, 16777216, allowBmp, out _, out _))
        {
            return;
        }

        // The images directory is created before writing the file, then the thumbnail is derived
        // from the stored asset.
        Directory.CreateDirectory(StoragePaths.ProductImagesDirectory);
        SettingsFileStore.TryCreateFileOnce(localPath, bytes);
        ProductImageAssetStore.TryEnsureThumbnailForAsset(assetId, out _);
    }

    /// <summary>
    /// Best-effort thumbnail fetch with a 15-second limit. A non-success status returns quietly,
    /// and every exception is swallowed.
    /// </summary>
    private void TryDownloadProductImageThumbnailAsset(string assetId, string localPath)
    {
        var requestPath = ProductImageAssetStore.CreateThumbnailRequestPath(assetId);
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            return;
        }

        try
        {
            using var response = Send(client =>
                client.GetAsync(requestPath).GetAwaiter().GetResult(),
                TimeSpan.FromSeconds(15));
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            ProductImageAssetStore.TrySaveThumbnailBytes(assetId, bytes, out _);
        }
        catch
        {
            // Thumbnail is optional; full image fallback still works.
        }
    }

    /// <summary>
    /// Uses the given name, or the file name of the path when the given name is blank, and lets
    /// BuildSafeImageFileName apply the content type, the fallback name, 140 and the BMP flag.
    /// </summary>
    private static string NormalizeImageFileName(
        string imageFileName,
        string imagePath,
        string contentType,
        string fallbackName,
        bool allowBmp)
    {
        return InputSecurity.BuildSafeImageFileName(
            string.IsNullOrWhiteSpace(imageFileName) ? Path.GetFileName(imagePath ?? string.Empty) : imageFileName,
            contentType,
            fallbackName,
            140,
            allowBmp);
    }

    private static string CreateLocalImageCacheKey(string imagePath, long imageLength, bool allowBmp)
    {
        // Returns an empty key, meaning "do not cache", for anything that is not an existing file.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return string.Empty;
        }

        try
        {
            var fileInfo = new FileInfo(imagePath);
            return $"{Path.GetFullPath(imagePath)}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}|{imageLength}|{allowBmp}";
        }
        catch
        {
            // Errors from FileInfo or GetFullPath also yield an empty key, so the upload proceeds
            // without caching.
            return string.Empty;
        }
    }

    /// <summary>
    /// Must run under _uploadedProductImageCacheGate; its only caller holds it. It removes
    /// whichever key the collection enumerates first until the count is at most
    /// MaxUploadedProductImageCacheEntries. The blank-key check ends the loop instead of spinning
    /// when nothing removable is found.
    /// </summary>
    private void TrimUploadedProductImageCache()
    {
        while (_uploadedProductImagesByLocalKey.Count > MaxUploadedProductImageCacheEntries)
        {
            var oldest = _uploadedProductImagesByLocalKey.Keys.FirstOrDefault() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(oldest))
            {
                break;
            }

            _uploadedProductImagesByLocalKey.Remove(oldest);
        }
    }

    /// <summary>
    /// Uploads the images in both layout lists first, then normalizes and PUTs the settings with a
    /// one-minute limit. An upload failure throws before the PUT. A failed PUT throws with the
    /// server body, or with the HTTP status when the body is blank. The catalog cache is dropped
    /// only on success.
    /// </summary>
    public void SaveProductCatalogLayoutSettings(ProductCatalogLayoutSettingsSnapshot settings)
    {
        var normalizedSettings = ProductCatalogDefaults.NormalizeLayoutSettings(settings with
        {
            ProductMenuLayouts = TransformMenuLayouts(settings.ProductMenuLayouts, UploadMenuLayoutImages),
            UnmannedProductMenuLayouts = TransformMenuLayouts(settings.UnmannedProductMenuLayouts, UploadMenuLayoutImages)
        });

        using var response = Send(client =>
            client.PutAsJsonAsync("api/product-catalog/layout-settings", normalizedSettings, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(1));
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? $"상품 메뉴판 레이아웃 저장이 HTTP {(int)response.StatusCode}로 실패했습니다."
                : error);
        }

        InvalidateProductCatalogCache();
    }

    /// <summary>
    /// Blocks for up to 30 minutes. A non-success status throws with the status and the server
    /// body. A null result body throws as well.
    /// </summary>
    public AiProductImageGenerationResult GenerateProductImage(AiProductImageGenerationRequest request)
    {
        using var response = Send(client =>
            client.PostAsJsonAsync("api/product-images/ai-generate", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(30));
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"AI 상품 이미지 생성이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                error));
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<AiProductImageGenerationResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("The server did not return an AI product image result.");
    }

    /// <summary>
    /// Normalizes the history, then PUTs it with Send's default timeout. A non-success status
    /// throws HttpRequestException before the cache is invalidated.
    /// </summary>
    public void SaveProductOrderHistory(ProductOrderHistorySnapshot history)
    {
        var normalizedHistory = ProductOrderDefaults.NormalizeHistory(history);
        using var response = Send(client =>
            client.PutAsJsonAsync("api/product-orders", normalizedHistory, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        InvalidateProductOrderHistoryCache();
    }

    public void SaveKioskBoard(KioskBoardSnapshot board)
    {
        // EquipmentRentalEnabled is reapplied after Normalize, so the caller's flag is sent
        // whatever Normalize does to it.
        var normalizedBoard = KioskBoardDefaults.Normalize(board) with
        {
            EquipmentRentalEnabled = board.EquipmentRentalEnabled
        };
        // Images are uploaded before the PUT, so the board is sent with asset references instead
        // of base64.
        normalizedBoard = UploadKioskBoardImages(normalizedBoard);

        using var response = Send(client =>
            client.PutAsJsonAsync("api/kiosk-board", normalizedBoard, SerializerOptions).GetAwaiter().GetResult());
        // A 404 is reported as an unsupported endpoint rather than as a generic HTTP failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw CreateKioskBoardEndpointNotFoundException();
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends only the rental flag, so the rest of the board is not rewritten. A 404 gets its own
    /// message, and other failures throw HttpRequestException.
    /// </summary>
    public void SaveKioskEquipmentRentalEnabled(bool isEnabled)
    {
        var request = new KioskEquipmentRentalEnabledUpdateRequest(isEnabled);
        using var response = Send(client =>
            client.PutAsJsonAsync("api/kiosk-board/equipment-rental-enabled", request, SerializerOptions).GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                "현재 실행 중인 디비서버가 장비대여 운영 스위치 API를 지원하지 않습니다. 디비서버를 먼저 최신 버전으로 적용해 주세요.");
        }

        response.EnsureSuccessStatusCode();
    }

    private static InvalidOperationException CreateKioskBoardEndpointNotFoundException()
    {
        return new InvalidOperationException(
            "현재 실행 중인 디비서버가 게시판 관리 API(/api/kiosk-board)를 아직 지원하지 않습니다. 디비서버를 최신 버전으로 빌드 후 재실행해 주세요.");
    }

    /// <summary>
    /// Uploads each equipment image with "kiosk-equipment" as the fallback name. ToArray forces the
    /// uploads now, not later during serialization. A null or empty list is kept as it was.
    /// </summary>
    private KioskBoardSnapshot UploadKioskBoardImages(KioskBoardSnapshot board)
    {
        var equipmentRentals = board.EquipmentRentals?.Count > 0
            ? board.EquipmentRentals.Select(equipment =>
            {
                var uploaded = UploadProductImage(
                    equipment.ImagePath,
                    equipment.ImageFileName,
                    equipment.ImageBase64,
                    equipment.ContentType,
                    allowBmp: false,
                    fallbackName: "kiosk-equipment");
                return equipment with
                {
                    ImagePath = uploaded.ImagePath,
                    ImageFileName = uploaded.ImageFileName,
                    ImageBase64 = uploaded.ImageBase64,
                    ContentType = uploaded.ContentType
                };
            }).ToArray()
            : null;

        return board with
        {
            EquipmentRentals = equipmentRentals ?? board.EquipmentRentals
        };
    }

    /// <summary>
    /// Same shape as UploadKioskBoardImages, but each result also falls back to the default picture
    /// for that equipment ID when it is not renderable.
    /// </summary>
    private KioskBoardSnapshot MaterializeKioskBoardImages(KioskBoardSnapshot board)
    {
        var equipmentRentals = board.EquipmentRentals?.Count > 0
            ? board.EquipmentRentals.Select(equipment =>
            {
                var materialized = TryMaterializeProductImage(
                    equipment.ImagePath,
                    equipment.ImageFileName,
                    equipment.ImageBase64,
                    equipment.ContentType,
                    allowBmp: false,
                    fallbackName: "kiosk-equipment");
                materialized = ResolveEquipmentMaterializedImage(equipment, materialized);
                return equipment with
                {
                    ImagePath = materialized.ImagePath,
                    ImageFileName = materialized.ImageFileName,
                    ImageBase64 = materialized.ImageBase64,
                    ContentType = materialized.ContentType
                };
            }).ToArray()
            : null;

        return board with
        {
            EquipmentRentals = equipmentRentals ?? board.EquipmentRentals
        };
    }

    /// <summary>
    /// Keeps the materialized image if it can be shown. Otherwise it uses the default file for the
    /// equipment ID when that file exists, with the content type normalized from "image/png" and
    /// the file name. If neither works, it returns the unusable fields as they were.
    /// </summary>
    private static ImageTransferFields ResolveEquipmentMaterializedImage(
        KioskEquipmentRentalSnapshot equipment,
        ImageTransferFields materialized)
    {
        if (HasRenderableImage(materialized))
        {
            return materialized;
        }

        var fallbackPath = KioskBoardDefaults.ResolveDefaultEquipmentImagePath(equipment.EquipmentId);
        if (string.IsNullOrWhiteSpace(fallbackPath) || !File.Exists(fallbackPath))
        {
            return materialized;
        }

        var fileName = Path.GetFileName(fallbackPath);
        var contentType = InputSecurity.NormalizeImageContentType("image/png", fileName, false);
        return new ImageTransferFields(
            fallbackPath,
            fileName,
            string.Empty,
            contentType);
    }

    /// <summary>
    /// Non-blank base64 counts as renderable. A path counts if the file exists or if it parses as
    /// an asset reference, even when that asset has not been downloaded.
    /// </summary>
    private static bool HasRenderableImage(ImageTransferFields image)
    {
        if (!string.IsNullOrWhiteSpace(image.ImageBase64))
        {
            return true;
        }

        var imagePath = (image.ImagePath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }

        return File.Exists(imagePath) ||
               ProductImageAssetStore.TryGetAssetIdFromReference(imagePath, out _);
    }

    public PcMessageSnapshot SubmitPcMessage(PcMessageSnapshot message)
    {
        using var response = Send(client =>
            client.PostAsJsonAsync("api/messages", message, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<PcMessageSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                     ?? throw new InvalidOperationException("The server did not return a message result.");
        // Invalidates the cache using the PC number the server returned, not the one that was
        // sent.
        InvalidatePcMessageCache(result.PcNumber);
        return result;
    }

    public PcMessageBroadcastResult BroadcastPcMessage(PcMessageBroadcastRequest request)
    {
        // A blank broadcast ID gets a new 32-hex-digit GUID in "N" format before sending.
        if (string.IsNullOrWhiteSpace(request.BroadcastId))
        {
            request = request with { BroadcastId = Guid.NewGuid().ToString("N") };
        }

        using var response = Send(client =>
            client.PostAsJsonAsync("api/messages/broadcast", request, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<PcMessageBroadcastResult>(SerializerOptions).GetAwaiter().GetResult()
                     ?? throw new InvalidOperationException("The server did not return a broadcast result.");
        // A broadcast can touch many PCs, so the entire message cache is cleared, not one scope.
        lock (_pcMessageCacheGate)
        {
            _pcMessageCacheByScope.Clear();
        }
        return result;
    }

    public int ClearPcMessages(string pcNumber)
    {
        // The PC number is escaped into a single path segment. A null number becomes an empty
        // segment, giving "api/messages/".
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        using var response = Send(client =>
            client.DeleteAsync("api/messages/" + encodedPcNumber).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var deletedCount = response.Content.ReadFromJsonAsync<int>(SerializerOptions).GetAwaiter().GetResult();
        // The cache is left alone when the server deleted nothing.
        if (deletedCount > 0)
        {
            InvalidatePcMessageCache(pcNumber);
        }

        return deletedCount;
    }

    /// <summary>
    /// Posts the log and returns the server's copy. A non-success status or a null body throws, and
    /// no cache is affected.
    /// </summary>
    public OperationLogSnapshot SubmitOperationLog(OperationLogSnapshot log)
    {
        using var response = Send(client =>
            client.PostAsJsonAsync("api/logs", log, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<OperationLogSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("The server did not return a log result.");
    }

}
