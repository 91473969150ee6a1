/*
 * Wraps HTTP calls to a server behind synchronous methods. Each public method builds a relative
 * path or JSON body and passes Send a delegate that blocks on the async HttpClient call, then
 * checks the status and deserializes the body with SerializerOptions. Most methods replace a null
 * body with a filled-in snapshot or an empty list, so callers get a value instead of null. The
 * product catalog keeps one snapshot and one entity tag per menu variant under
 * _productCatalogCacheGate, and sends If-None-Match so an unchanged catalog is reused. Image
 * helpers turn a path reference or base64 payload into a local file or thumbnail through
 * ProductImageAssetStore.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed partial class CounterServerClient
	{
    /// <summary>
    /// Reads the whole file into memory and rejects it above 12 × 1024 × 1024 = 12,582,912 bytes.
    /// It then posts the name, content type and base64 bytes as one JSON body. The upload result is
    /// required: a null body throws instead of returning null.
    /// </summary>
    public ClientLoginImageUploadResult UploadClientLoginImage(string sourcePath)
    {
        // A blank path and a path with no file both raise FileNotFoundException, so callers handle
        // one exception type for unusable input.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("로그인 이미지 파일을 찾을 수 없습니다.", sourcePath);

        var bytes = File.ReadAllBytes(sourcePath);
        // The limit applies to raw bytes; base64 grows the payload by about a third, so a 12 MiB
        // file goes out as roughly 16 MiB of text.
        if (bytes.Length > 12 * 1024 * 1024)
            throw new InvalidOperationException("로그인 이미지는 12MB 이하만 등록할 수 있습니다.");

        var fileName = Path.GetFileName(sourcePath);
        // A local file carries no declared type, so an empty string is passed and the file name is
        // the only other input to NormalizeContentType.
        var contentType = ClientLoginImageDefaults.NormalizeContentType(string.Empty, fileName);
        var request = new ClientLoginImageUploadRequest(
            fileName,
            contentType,
            Convert.ToBase64String(bytes));

        // Send is handed a delegate rather than a finished response, so Send supplies the
        // HttpClient that runs the post; GetAwaiter().GetResult() blocks this thread until the
        // request completes.
        using var response = Send(client => client
            .PostAsJsonAsync("api/client-login-images", request, SerializerOptions)
            .GetAwaiter()
            .GetResult());
        // Any status outside 200–299 throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<ClientLoginImageUploadResult>(SerializerOptions)
            .GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The server did not return a login image upload result.");
    }

    /// <summary>
    /// Returns null for a 404, so callers can tell a missing asset from other failures, which
    /// throw. A null assetId is escaped as an empty segment and requests
    /// api/client-login-images//metadata.
    /// </summary>
    public ClientLoginImageMetadataSnapshot? LoadClientLoginImageMetadata(string assetId)
    {
        var encodedAssetId = Uri.EscapeDataString(assetId ?? string.Empty);
        using var response = Send(client => client
            .GetAsync($"api/client-login-images/{encodedAssetId}/metadata")
            .GetAwaiter()
            .GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<ClientLoginImageMetadataSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
    }

    public ClientLoginImageDownloadResult DownloadClientLoginImage(
        string assetId,
        string targetDirectory,
        string? fallbackFileName = null,
        string? fallbackContentType = null)
    {
        // Metadata must exist before anything is written; a null result becomes
        // FileNotFoundException carrying the requested id.
        var metadata = LoadClientLoginImageMetadata(assetId)
            ?? throw new FileNotFoundException("서버에서 로그인 이미지를 찾을 수 없습니다.", assetId);
        // The server's content type wins; the caller's fallback type and name are used only when
        // the metadata type is blank.
        var contentType = string.IsNullOrWhiteSpace(metadata.ContentType)
            ? ClientLoginImageDefaults.NormalizeContentType(fallbackContentType, fallbackFileName)
            : metadata.ContentType;
        var extension = ClientLoginImageDefaults.GetExtension(contentType, metadata.FileName);
        Directory.CreateDirectory(targetDirectory);
        // The file is named from the asset id in the metadata, not the id the caller passed, plus
        // the derived extension. Each asset therefore maps to one path per directory.
        var targetPath = Path.Combine(targetDirectory, metadata.AssetId + extension);
        // An existing file is reused as is, and its contents are not compared with ContentHash
        // here. The final false in the result marks that no download happened.
        if (File.Exists(targetPath))
        {
            return new ClientLoginImageDownloadResult(
                metadata.AssetId,
                string.IsNullOrWhiteSpace(fallbackFileName) ? metadata.FileName : fallbackFileName!,
                contentType,
                metadata.ContentHash,
                targetPath,
                false);
        }

        var encodedAssetId = Uri.EscapeDataString(metadata.AssetId);
        using var response = Send(client => client
            .GetAsync($"api/client-login-images/{encodedAssetId}")
            .GetAwaiter()
            .GetResult());
        response.EnsureSuccessStatusCode();
        // The whole image is buffered in memory before anything touches the target path.
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // Writing to a uniquely named sibling file and then moving it means the target path never
        // holds a half-written image. The N format gives 32 hex digits with no dashes.
        var tempPath = $"{targetPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tempPath, bytes);
        try
        {
            // Overwrite is allowed, so a file that appeared after the earlier existence check is
            // replaced.
            File.Move(tempPath, targetPath, true);
        }
        catch (IOException) when (File.Exists(targetPath))
        {
            // The move failed but the target already holds a copy, so the temp file is discarded
            // and the existing file is returned. A failed delete is ignored and leaves the temp
            // file on disk. If no target exists, the IOException propagates.
            try { File.Delete(tempPath); } catch (IOException) { }
        }

        // The final true marks a fresh download.
        return new ClientLoginImageDownloadResult(
            metadata.AssetId,
            string.IsNullOrWhiteSpace(fallbackFileName) ? metadata.FileName : fallbackFileName!,
            contentType,
            metadata.ContentHash,
            targetPath,
            true);
    }

    /// <summary>
    /// Uses a 10-second timeout and allows alternate endpoints. A null body falls back to
    /// ProductDisplayDefaults.CreateDefaultSettings instead of failing.
    /// </summary>
    public ProductDisplaySettingsSnapshot LoadProductDisplaySettings()
    {
        using var response = Send(
            client => client
                .GetAsync("api/product-display-settings")
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<ProductDisplaySettingsSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? ProductDisplayDefaults.CreateDefaultSettings();
    }

    /// <summary>
    /// Uses the same 10-second, alternate-endpoint call; a null body falls back to a snapshot
    /// constructed with true.
    /// </summary>
    public ProductPaymentAvailabilitySnapshot LoadProductPaymentAvailability()
    {
        using var response = Send(
            client => client
                .GetAsync("api/product-payment-availability")
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<ProductPaymentAvailabilitySnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new ProductPaymentAvailabilitySnapshot(true);
    }

			    /// <summary>
			    /// Conditional GET against a per-variant cache. The tag and snapshot are read under
			    /// the lock, and the request carries If-None-Match only when both are present. A
			    /// 304 returns the cached snapshot and leaves the cache untouched; any other
			    /// success replaces both snapshot and tag. The default timeout is 30 seconds.
			    /// </summary>
			    public ProductCatalogSnapshot LoadProductCatalog(bool materializeImages = false, TimeSpan? timeout = null, bool customerOrderMenu = false)
			    {
			        string cachedEntityTag;
			        ProductCatalogSnapshot? cachedCatalog;
			        // Both fields are copied in one locked section, so the tag that is sent and
			        // the snapshot reused on 304 come from the same stored response, even if
			        // another call replaces them meanwhile.
			        lock (_productCatalogCacheGate)
			        {
			            cachedEntityTag = customerOrderMenu
			                ? _cachedCustomerOrderProductCatalogEntityTag
			                : _cachedProductCatalogEntityTag;
			            cachedCatalog = customerOrderMenu
			                ? _cachedCustomerOrderProductCatalog
			                : _cachedProductCatalog;
			        }

			        // The two variants use different paths and separate cache fields, so one
			        // variant's tag is never sent for the other.
			        var requestPath = customerOrderMenu ? "api/product-catalog?customerOrderMenu=true" : "api/product-catalog";

		        using var response = Send(
		            client =>
		            {
		                // The request message is disposed when the delegate returns; the response
		                // from client.Send is a separate object owned by the outer using.
		                using var request = new HttpRequestMessage(HttpMethod.Get, requestPath);
		                // Without a cached snapshot a 304 would leave nothing to return, so the
		                // header is sent only when tag and snapshot both exist.
		                if (!string.IsNullOrWhiteSpace(cachedEntityTag) && cachedCatalog is not null)
		                    request.Headers.TryAddWithoutValidation("If-None-Match", cachedEntityTag);
		                return client.Send(request);
		            },
		            timeout ?? TimeSpan.FromSeconds(30),
		            allowAlternateEndpoints: true);

		        // A 304 with no cached snapshot falls through to EnsureSuccessStatusCode and
		        // throws, because 304 is outside 200–299.
		        if (response.StatusCode == HttpStatusCode.NotModified && cachedCatalog is not null)
		        {
		            // Images are materialized on each return, cached or fresh, so the cache itself
		            // holds the catalog before materialization.
		            return materializeImages
		                ? MaterializeProductCatalogImages(cachedCatalog)
		                : cachedCatalog;
		        }

		        response.EnsureSuccessStatusCode();
		        // Normalization runs before caching, so every stored snapshot is already
		        // normalized. The deserialized value is passed to NormalizeCatalog even when it is
		        // null.
		        var catalog = ProductCatalogDefaults.NormalizeCatalog(response.Content
		            .ReadFromJsonAsync<ProductCatalogSnapshot>(SerializerOptions)
		            .GetAwaiter()
		            .GetResult());
	        // Concurrent callers may each store a response here; whichever takes the lock last
	        // decides what the next call reuses.
	        lock (_productCatalogCacheGate)
	        {
	            if (customerOrderMenu)
	            {
	                _cachedCustomerOrderProductCatalog = catalog;
	                // A response without an ETag stores an empty tag. The next call then sends no
	                // If-None-Match and downloads the full catalog again.
	                _cachedCustomerOrderProductCatalogEntityTag = response.Headers.ETag?.ToString() ?? string.Empty;
	            }
	            else
	            {
	                _cachedProductCatalog = catalog;
	                _cachedProductCatalogEntityTag = response.Headers.ETag?.ToString() ?? string.Empty;
	            }
	        }
		        return materializeImages ? MaterializeProductCatalogImages(catalog) : catalog;
		    }

    /// <summary>
    /// Tries three sources in order and returns the first one that yields a file. These are the
    /// path from TryMaterializeProductImage, then the trimmed imagePath as an existing local file,
    /// then the base64 bytes saved through the asset store. An empty string means none resolved.
    /// </summary>
    public string ResolveProductImageLocalPath(
        string? imagePath,
        string? imageFileName,
        string? imageBase64,
        string? contentType,
        bool allowBmp = false,
        string fallbackName = "product-image")
    {
        var materialized = TryMaterializeProductImage(imagePath, imageFileName, imageBase64, contentType, allowBmp, fallbackName);
        if (!string.IsNullOrWhiteSpace(materialized.ImagePath) && File.Exists(materialized.ImagePath))
            return materialized.ImagePath;

        // Surrounding whitespace is trimmed before the existence check, so " img.png " is tested
        // as "img.png".
        var reference = (imagePath ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(reference) && File.Exists(reference))
            return reference;

        var incomingBase64 = imageBase64 ?? string.Empty;
        // Empty string is the only result when no path resolved and no base64 is available.
        if (string.IsNullOrWhiteSpace(incomingBase64)) return string.Empty;
        try
        {
            // Malformed base64 or any failure in the save lands in the catch and yields an empty
            // string instead of an exception.
            var bytes = Convert.FromBase64String(incomingBase64);
            var saved = ProductImageAssetStore.SaveImageBytes(bytes, imageFileName, contentType, allowBmp, fallbackName);
            // The saved reference is mapped back to the store's file for its asset id; a reference
            // that does not parse as an asset yields an empty string.
            return ProductImageAssetStore.TryGetAssetIdFromReference(saved.ImagePath, out var assetId)
                ? ProductImageAssetStore.GetAssetPath(assetId)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns a thumbnail path, or the full image path when no thumbnail can be produced. An asset
    /// reference or a path inside the store uses that asset's thumbnail: it is generated locally,
    /// else downloaded once under a shared lock. Any other existing file gets a local thumbnail.
    /// Base64 is saved first and then thumbnailed. Empty string means no image.
    /// </summary>
    public string ResolveProductImageThumbnailLocalPath(
        string? imagePath,
        string? imageFileName,
        string? imageBase64,
        string? contentType,
        bool allowBmp = false,
        string fallbackName = "product-image")
    {
        var reference = (imagePath ?? string.Empty).Trim();
        // The reference is tested first as an asset reference and then as a path inside the store;
        // either match fills assetId for the branch below.
        if (ProductImageAssetStore.TryGetAssetIdFromReference(reference, out var assetId) ||
            ProductImageAssetStore.TryGetAssetIdFromLocalPath(reference, out assetId))
        {
            if (ProductImageAssetStore.TryEnsureThumbnailForAsset(assetId, out var generatedThumbnailPath))
                return generatedThumbnailPath;

            var thumbnailPath = ProductImageAssetStore.GetThumbnailAssetPath(assetId);
            if (!File.Exists(thumbnailPath))
            {
                // Double-checked locking: the outer test skips the lock when the file exists. The
                // inner test stops a thread that waited from downloading again after another
                // thread has finished.
                lock (ProductImageThumbnailDownloadGate)
                {
                    if (!File.Exists(thumbnailPath))
                        TryDownloadProductImageThumbnailAsset(assetId, thumbnailPath);
                }
            }

            if (File.Exists(thumbnailPath)) return thumbnailPath;
            // When no thumbnail could be made or fetched, the full image is resolved and one more
            // thumbnail attempt is made from that local asset. Failing that, the full image path,
            // possibly empty, is returned.
            var localPath = ResolveProductImageLocalPath(imagePath, imageFileName, imageBase64, contentType, allowBmp, fallbackName);
            return ProductImageAssetStore.TryGetAssetIdFromLocalPath(localPath, out var localAssetId) &&
                ProductImageAssetStore.TryEnsureThumbnailForAsset(localAssetId, out var localThumbnailPath)
                ? localThumbnailPath
                : localPath;
        }

        if (!string.IsNullOrWhiteSpace(reference) && File.Exists(reference))
        {
            // A plain local file outside the asset store gets a thumbnail built beside the store,
            // or is returned itself when that fails.
            return ProductImageAssetStore.TryEnsureThumbnailForLocalImage(reference, allowBmp, out var localThumbnailPath)
                ? localThumbnailPath
                : reference;
        }

        var incomingBase64 = imageBase64 ?? string.Empty;
        if (string.IsNullOrWhiteSpace(incomingBase64)) return string.Empty;
        try
        {
            // Bad base64 or a failed save falls into the catch. Unlike the local-path method, a
            // saved image without a thumbnail returns empty, not the full image.
            var bytes = Convert.FromBase64String(incomingBase64);
            var saved = ProductImageAssetStore.SaveImageBytes(bytes, imageFileName, contentType, allowBmp, fallbackName);
            return ProductImageAssetStore.TryGetAssetIdFromReference(saved.ImagePath, out var savedAssetId) &&
                ProductImageAssetStore.TryEnsureThumbnailForAsset(savedAssetId, out var savedThumbnailPath)
                ? savedThumbnailPath
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses Send's defaults, with no timeout or alternate-endpoint arguments. A 404 maps to null;
    /// other failures throw.
    /// </summary>
    public CentralStoreSnapshot? LoadCentralStore()
    {
        using var response = Send(
            client => client
                .GetAsync("api/central-store")
                .GetAwaiter()
                .GetResult());

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<CentralStoreSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// A null body becomes a placeholder snapshot with a message and the current UTC time in
    /// round-trip O format, ISO 8601 with seven fractional digits and a trailing Z.
    /// </summary>
    public CentralServerConnectionStatusSnapshot LoadCentralServerConnectionStatus()
    {
        using var response = Send(
            client => client
                .GetAsync("api/central-store/status")
                .GetAwaiter()
                .GetResult());

        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<CentralServerConnectionStatusSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralServerConnectionStatusSnapshot(
                true,
                false,
                false,
                false,
                false,
                false,
                false,
                string.Empty,
                string.Empty,
                false,
                0m,
                "DB 서버가 중앙서버 상태를 반환하지 않았습니다.",
                DateTime.UtcNow.ToString("O"),
                "https://central.example/");
    }

    /// <summary>
    /// Posts with no body; the server's reply uses the same status shape as the status query, with
    /// the same kind of placeholder when null.
    /// </summary>
    public CentralServerConnectionStatusSnapshot RepairCentralServerConnection()
    {
        using var response = Send(
            client => client
                .PostAsync("api/central-store/repair", content: null)
                .GetAwaiter()
                .GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<CentralServerConnectionStatusSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralServerConnectionStatusSnapshot(
                true,
                false,
                false,
                false,
                false,
                false,
                false,
                string.Empty,
                string.Empty,
                false,
                0m,
                "DB 서버가 중앙서버 복구 결과를 반환하지 않았습니다.",
                DateTime.UtcNow.ToString("O"),
                "https://central.example/");
    }

    /// <summary>
    /// A null body becomes an empty list, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<CentralCreditLedgerEntrySnapshot> LoadCentralCreditLedger()
    {
        using var response = Send(
            client => client
                .GetAsync("api/central-store/ledger")
                .GetAwaiter()
                .GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<List<CentralCreditLedgerEntrySnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new List<CentralCreditLedgerEntrySnapshot>();
    }

    /// <summary>
    /// Like the ledger call, a null body yields an empty list, and Send's default timeout applies.
    /// </summary>
    public IReadOnlyList<CentralWeatherLocationSnapshot> LoadCentralWeatherLocations()
    {
        using var response = Send(
            client => client
                .GetAsync("api/central-store/weather/locations")
                .GetAwaiter()
                .GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<List<CentralWeatherLocationSnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new List<CentralWeatherLocationSnapshot>();
    }

    /// <summary>
    /// The count is clamped to 1–80 before it is sent, so 0 becomes 1 and 200 becomes 80. The query
    /// is percent-encoded: "a b" is sent as a%20b.
    /// </summary>
    public IReadOnlyList<CentralWeatherLocationSnapshot> SearchCentralWeatherLocations(string query, int maxCount = 30)
    {
        var safeQuery = query ?? string.Empty;
        var safeCount = Math.Clamp(maxCount, 1, 80);
        var path = "api/central-store/weather/locations/search?query="
            + Uri.EscapeDataString(safeQuery)
            + "&maxCount="
            + safeCount.ToString(CultureInfo.InvariantCulture);
        using var response = Send(
            client => client
                .GetAsync(path)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<List<CentralWeatherLocationSnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new List<CentralWeatherLocationSnapshot>();
    }

    /// <summary>
    /// The saved location is required, so a null body throws instead of returning a placeholder.
    /// </summary>
    public CentralWeatherLocationSnapshot UpsertCentralWeatherLocation(CentralWeatherLocationUpsertRequest request)
    {
        using var response = Send(
            client => client
                .PostAsJsonAsync("api/central-store/weather/locations", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<CentralWeatherLocationSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? throw new InvalidOperationException("DB 서버가 날씨 위치 저장 결과를 반환하지 않았습니다.");
    }

    /// <summary>
    /// Every text argument is null-coalesced to empty and percent-encoded. Grid numbers use the
    /// invariant culture, so no locale separators appear in the query.
    /// </summary>
    public CentralOutdoorWeatherSnapshot LoadCentralOutdoorWeather(
        string locationId,
        string sido,
        string sigungu,
        string eupmyeon,
        string locationName,
        int nx,
        int ny,
        bool forceRefresh = false)
    {
        var safeLocationId = locationId ?? string.Empty;
        var safeSido = sido ?? string.Empty;
        var safeSigungu = sigungu ?? string.Empty;
        var safeEupmyeon = eupmyeon ?? string.Empty;
        var safeLocationName = locationName ?? string.Empty;
        // bool.ToString() yields "True" or "False", so lowering it sends "true" or "false".
        var path = "api/central-store/weather/outdoor?locationId="
            + Uri.EscapeDataString(safeLocationId)
            + "&sido="
            + Uri.EscapeDataString(safeSido)
            + "&sigungu="
            + Uri.EscapeDataString(safeSigungu)
            + "&eupmyeon="
            + Uri.EscapeDataString(safeEupmyeon)
            + "&locationName="
            + Uri.EscapeDataString(safeLocationName)
            + "&nx="
            + nx.ToString(CultureInfo.InvariantCulture)
            + "&ny="
            + ny.ToString(CultureInfo.InvariantCulture)
            + "&forceRefresh="
            + forceRefresh.ToString().ToLowerInvariant();
        using var response = Send(
            client => client
                .GetAsync(path)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // A null body yields a snapshot that echoes the requested location fields and grid
        // coordinates with the EMPTY_RESPONSE code, so callers can still show which location
        // failed.
        return response.Content
            .ReadFromJsonAsync<CentralOutdoorWeatherSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new CentralOutdoorWeatherSnapshot(
                false,
                "DB 서버가 외부온도 결과를 반환하지 않았습니다.",
                safeLocationName,
                nx,
                ny,
                null,
                "--.-°C",
                string.Empty,
                string.Empty,
                string.Empty,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                false,
                "EMPTY_RESPONSE",
                safeLocationId,
                safeSido,
                safeSigungu,
                safeEupmyeon);
    }

    /// <summary>
    /// Null host, community and interface name become empty strings before the request is
    /// serialized, and the community string travels in the JSON body. Uses an 8-second timeout with
    /// alternate endpoints allowed.
    /// </summary>
    public SnmpTrafficSnapshot LoadSnmpTraffic(string host, int port, string community, int interfaceIndex = 0, string interfaceName = "", bool forceRefresh = false)
    {
        var request = new SnmpTrafficLatestRequest(
            host ?? string.Empty,
            port,
            community ?? string.Empty,
            interfaceIndex,
            interfaceName ?? string.Empty,
            forceRefresh);
        using var response = Send(
            client => client
                .PostAsJsonAsync("api/network/snmp/traffic/latest", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // A null body yields a snapshot that echoes host and port with zeroed counters, "--" text
        // and the EMPTY_RESPONSE code.
        return response.Content
            .ReadFromJsonAsync<SnmpTrafficSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new SnmpTrafficSnapshot(
                false,
                "DB server returned an empty SNMP traffic response.",
                host ?? string.Empty,
                port,
                0,
                0,
                "--",
                "--",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                false,
                0,
                "EMPTY_RESPONSE",
                "wan",
                0,
                string.Empty,
                true,
                0);
    }

    /// <summary>
    /// Minutes is forwarded as given, without clamping; a null body yields an empty point array
    /// stamped with the current UTC time.
    /// </summary>
    public SnmpTrafficHistorySnapshot LoadSnmpTrafficHistory(string host, int port, string community, int interfaceIndex = 0, string interfaceName = "", int minutes = 30)
    {
        var request = new SnmpTrafficHistoryRequest(
            host ?? string.Empty,
            port,
            community ?? string.Empty,
            interfaceIndex,
            interfaceName ?? string.Empty,
            minutes);
        using var response = Send(
            client => client
                .PostAsJsonAsync("api/network/snmp/traffic/history", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<SnmpTrafficHistorySnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new SnmpTrafficHistorySnapshot(
                false,
                "DB server returned an empty SNMP traffic history response.",
                host ?? string.Empty,
                port,
                Array.Empty<SnmpTrafficHistoryPoint>(),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Asks the server to list interfaces for the host; a null body yields an empty interface
    /// array.
    /// </summary>
    public SnmpTrafficInterfaceListSnapshot LoadSnmpTrafficInterfaces(string host, int port, string community)
    {
        var request = new SnmpTrafficInterfaceListRequest(
            host ?? string.Empty,
            port,
            community ?? string.Empty);
        using var response = Send(
            client => client
                .PostAsJsonAsync("api/network/snmp/traffic/interfaces", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<SnmpTrafficInterfaceListSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new SnmpTrafficInterfaceListSnapshot(
                false,
                "DB server returned an empty SNMP interface response.",
                host ?? string.Empty,
                port,
                Array.Empty<SnmpTrafficInterfaceSnapshot>(),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Null widget id and host become empty strings. A null body yields an entry that uses -1 for
    /// both numeric fields and carries an EmptyResponse status with a matching message.
    /// </summary>
    public NetworkPingHistoryEntry LoadNetworkPing(string widgetId, string targetHost, bool forceRefresh = false)
    {
        var request = new NetworkPingLatestRequest(widgetId ?? string.Empty, targetHost ?? string.Empty, forceRefresh);
        using var response = Send(
            client => client
                .PostAsJsonAsync("api/network/ping/latest", request, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<NetworkPingHistoryEntry>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? new NetworkPingHistoryEntry(
                widgetId ?? string.Empty,
                targetHost ?? string.Empty,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                false,
                -1,
                "DB server returned an empty ping response.",
                -1,
                string.Empty,
                "EmptyResponse",
                "DB server returned an empty ping response.");
    }
}
