/*
 * Reads product data out of PostgreSQL backup archives and writes it into the live store, either
 * one product or the whole catalog, and holds helpers shared with other restore paths. Reading a
 * backup never restores it: pg_restore from the profile's bin directory prints one table's COPY
 * data as text. That text is parsed into rows, and the meta rows are decrypted and deserialized as
 * JSON, using a key from the backup's folder or the current key. Each product restore first writes
 * a full safety backup of the live database, then loads the archive, copies image assets, saves
 * the catalog and reloads it for the result. The full-archive restore runs pg_restore between two
 * rounds of cache invalidation.
 */
using Npgsql;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.InteropServices;
using IoPath = System.IO.Path;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Loads and normalizes the backup's catalog and display settings and only summarizes them;
    /// nothing in the live store is written.
    /// </summary>
    public ProductDatabasePreviewResult PreviewProductCatalogFromBackup(string backupDatabasePath)
    {
        EnsureCreated();
        return CreateProductDatabasePreviewResult(LoadProductBackupPayload(backupDatabasePath));
    }

    public ProductDatabaseRestoreResult RestoreSingleProductFromBackup(string backupDatabasePath, string productId)
    {
        EnsureCreated();

        // The identifier is normalized with a limit of 80 before matching; a blank result is
        // rejected here, before any safety backup is taken.
        var normalizedProductId = InputSecurity.NormalizeIdentifier(productId, 80);
        if (string.IsNullOrWhiteSpace(normalizedProductId))
        {
            throw new InvalidOperationException("복구할 상품을 선택해 주세요.");
        }

        // The current catalog is read before anything changes so PreviousProductCount reflects the
        // state before the restore.
        var currentCatalog = ProductCatalogDefaults.NormalizeCatalog(LoadProductCatalog());
        // The safety backup is written before the backup file is even opened, so it exists on disk
        // even when a later step throws, such as the product not being found.
        var safetyBackupPath = CreateProductRestoreSafetyBackup();
        var backupPayload = LoadProductBackupPayload(backupDatabasePath);
        // Product ids match case-insensitively and the first match in the backup wins.
        var selectedProduct = backupPayload.Catalog.Products.FirstOrDefault(product =>
            string.Equals(product.ProductId, normalizedProductId, StringComparison.OrdinalIgnoreCase));
        if (selectedProduct is null)
        {
            throw new InvalidOperationException("선택한 백업에서 상품 정보를 찾지 못했습니다.");
        }

        // Image assets are restored using the payload's BackupDatabasePath, which
        // LoadProductBackupPayload sets to the bundle's original path rather than the extracted
        // dump path.
        var restoredImageCount = RestoreProductImageAssetsFromBackup(backupPayload.BackupDatabasePath);
        var restoredCatalog = MergeSingleProductCatalog(currentCatalog, backupPayload.Catalog, selectedProduct);
        SaveProductCatalog(restoredCatalog);
        // The catalog is reloaded after saving so the counts and catalog returned are what the
        // store holds after its own save processing.
        var latestCatalog = LoadProductCatalog();
        return new ProductDatabaseRestoreResult(
            PreviousProductCount: currentCatalog.Products.Count,
            RestoredProductCount: 1,
            AvailableProductCount: latestCatalog.Products.Count,
            RestoredImageCount: restoredImageCount,
            SafetyBackupPath: safetyBackupPath,
            Catalog: latestCatalog,
            RestoredProductDisplaySettings: false);
    }

    /// <summary>
    /// Replaces the whole product catalog with the backup's, and by default also the display
    /// settings when the backup carries them.
    /// </summary>
    public ProductDatabaseRestoreResult RestoreAllProductsFromBackup(
        string backupDatabasePath,
        bool restoreProductDisplaySettings = true)
    {
        EnsureCreated();

        var currentCatalog = ProductCatalogDefaults.NormalizeCatalog(LoadProductCatalog());
        var safetyBackupPath = CreateProductRestoreSafetyBackup();
        var backupPayload = LoadProductBackupPayload(backupDatabasePath);
        // An empty backup catalog is rejected after the safety backup is already written.
        if (backupPayload.Catalog.Products.Count == 0)
        {
            throw new InvalidOperationException("선택한 백업 데이터베이스에서 상품 정보를 찾지 못했습니다.");
        }

        var restoredImageCount = RestoreProductImageAssetsFromBackup(backupPayload.BackupDatabasePath);
        // The backup catalog replaces the current one wholesale: products that exist only in the
        // live store are not kept.
        SaveProductCatalog(backupPayload.Catalog);

        var restoredDisplaySettings = false;
        // Settings are applied only when the caller asks and the backup's meta table had a display
        // settings value; otherwise the result reports false.
        if (restoreProductDisplaySettings && backupPayload.DisplaySettings is not null)
        {
            // Current and backup settings both go to PreserveIfMissing, and its result is
            // normalized again before saving.
            var preservedDisplaySettings = ProductOrderSettingsPolicy.PreserveIfMissing(
                LoadProductDisplaySettings(),
                backupPayload.DisplaySettings);
            SaveProductDisplaySettings(NormalizeProductDisplaySettings(preservedDisplaySettings));
            restoredDisplaySettings = true;
        }

        var latestCatalog = LoadProductCatalog();
        return new ProductDatabaseRestoreResult(
            PreviousProductCount: currentCatalog.Products.Count,
            RestoredProductCount: backupPayload.Catalog.Products.Count,
            AvailableProductCount: latestCatalog.Products.Count,
            RestoredImageCount: restoredImageCount,
            SafetyBackupPath: safetyBackupPath,
            Catalog: latestCatalog,
            RestoredProductDisplaySettings: restoredDisplaySettings);
    }

    /// <summary>
    /// The three safety-backup methods differ only in their subfolder and folder prefix; each
    /// writes a full database backup and returns its absolute path.
    /// </summary>
    private string CreateSeatRestoreSafetyBackup()
    {
        // The timestamp uses local time, and the GUID in "N" form (32 hex digits) keeps two
        // backups started in the same second in separate folders.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var safetyDirectory = IoPath.Combine(
            BackupStorageDirectory,
            "seat-restore-backups",
            $"manual-seat-restore-before-{timestamp}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(safetyDirectory);
        // Colons are replaced so the host can form part of a file name; for example host "::1",
        // port 5432 and database "elbe" give "__1_5432_elbe.backup".
        var fileName = $"{_profile.Host}_{_profile.Port}_{_profile.DatabaseName}.backup"
            .Replace(':', '_');
        var backupPath = IoPath.GetFullPath(IoPath.Combine(safetyDirectory, fileName));
        CreateDatabaseBackup(backupPath);
        return backupPath;
    }

    private string CreateProductRestoreSafetyBackup()
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var safetyDirectory = IoPath.Combine(
            BackupStorageDirectory,
            "product-restore-backups",
            $"manual-product-restore-before-{timestamp}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(safetyDirectory);
        var fileName = $"{_profile.Host}_{_profile.Port}_{_profile.DatabaseName}.backup"
            .Replace(':', '_');
        var backupPath = IoPath.GetFullPath(IoPath.Combine(safetyDirectory, fileName));
        CreateDatabaseBackup(backupPath);
        return backupPath;
    }

    private string CreateDatabaseRestoreSafetyBackup()
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var safetyDirectory = IoPath.Combine(
            BackupStorageDirectory,
            "database-restore-backups",
            $"manual-database-restore-before-{timestamp}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(safetyDirectory);
        var fileName = $"{_profile.Host}_{_profile.Port}_{_profile.DatabaseName}.backup"
            .Replace(':', '_');
        var backupPath = IoPath.GetFullPath(IoPath.Combine(safetyDirectory, fileName));
        CreateDatabaseBackup(backupPath);
        return backupPath;
    }

    /// <summary>
    /// Runs a full pg_restore of an archive into the live database, clearing the member alias,
    /// member summary and time-coupon owner caches before and after so none outlive the data they
    /// were built from.
    /// </summary>
    private void RestoreDatabaseBackupArchive(string backupDatabasePath)
    {
        InvalidateMemberPayloadAliasIndexes();
        InvalidateMemberSummarySnapshot();
        InvalidateTimeCouponOwnerSnapshot();
        try
        {
            RestoreDatabaseBackupArchiveCore(backupDatabasePath);
        }
        finally
        {
            InvalidateMemberPayloadAliasIndexes();
            InvalidateMemberSummarySnapshot();
            InvalidateTimeCouponOwnerSnapshot();
            // Runs in the finally block, so the flag is cleared whether the restore succeeds or
            // throws.
            _isCreatedEnsured = false;
        }
    }

    private void RestoreDatabaseBackupArchiveCore(string backupDatabasePath)
    {
        var pgRestorePath = GetPgRestorePath();
        // --clean with --if-exists drops objects before recreating them without failing on missing
        // ones, and --single-transaction with --exit-on-error makes pg_restore stop at the first
        // error and roll back the whole restore.
        var arguments = new[]
        {
            "--clean",
            "--if-exists",
            "--no-owner",
            "--no-privileges",
            "--single-transaction",
            "--exit-on-error",
            "--host", _profile.Host,
            "--port", _profile.Port.ToString(CultureInfo.InvariantCulture),
            "--username", _profile.AppUsername,
            "--dbname", _profile.DatabaseName,
            backupDatabasePath,
        };

        // The password is handed to RunProcess separately; it is not among the command-line
        // arguments.
        RunProcess(pgRestorePath, arguments, _profile.AppPassword);
    }

    /// <summary>
    /// Opens the backup bundle, reads the meta table from its dump and returns the normalized
    /// catalog and display settings; throws when the dump file is missing or has no catalog.
    /// </summary>
    private ProductBackupPayload LoadProductBackupPayload(string backupDatabasePath)
    {
        // The bundle is disposed when this method returns, so the dump path is used only inside
        // it; the payload keeps the original path.
        using var source = DatabaseBackupBundle.Open(backupDatabasePath);
        var normalizedBackupDatabasePath = source.DumpPath;
        if (!File.Exists(normalizedBackupDatabasePath))
        {
            throw new FileNotFoundException("선택한 백업 데이터베이스 파일을 찾을 수 없습니다.", normalizedBackupDatabasePath);
        }

        // The key is looked up beside the dump file, not beside the original path.
        var backupEncryptionKey = ResolveBackupEncryptionKey(normalizedBackupDatabasePath);
        var metaRows = ExtractMetaRowsFromBackup(normalizedBackupDatabasePath);
        var backupCatalog = DeserializeBackupMetaValue<ProductCatalogSnapshot>(
            metaRows,
            ProductCatalogMetaKey,
            backupEncryptionKey);
        if (backupCatalog is null)
        {
            throw new InvalidOperationException("선택한 백업 데이터베이스에서 상품 카탈로그 정보를 찾지 못했습니다.");
        }

        var displaySettings = DeserializeBackupMetaValue<ProductDisplaySettingsSnapshot>(
            metaRows,
            ProductDisplaySettingsMetaKey,
            backupEncryptionKey);
        // BackupUpdatedAt is the original file's last write time in local time.
        var backupFileInfo = new FileInfo(source.OriginalPath);
        return new ProductBackupPayload(
            source.OriginalPath,
            ProductCatalogDefaults.NormalizeCatalog(backupCatalog),
            displaySettings is null ? null : NormalizeProductDisplaySettings(displaySettings),
            backupFileInfo.LastWriteTime,
            HasBackupEncryptionKey(normalizedBackupDatabasePath));
    }

    /// <summary>
    /// Like LoadProductBackupPayload but with the key used exactly as given and no bundle handling;
    /// returns null instead of throwing when the meta table has no catalog value.
    /// </summary>
    private ProductBackupPayload? TryLoadProductBackupPayload(string backupDatabasePath, string? backupEncryptionKey)
    {
        // Throws FileNotFoundException if the path does not exist.
        var normalizedBackupDatabasePath = NormalizeBackupDatabasePath(backupDatabasePath);
        var metaRows = ExtractMetaRowsFromBackup(normalizedBackupDatabasePath);
        var backupCatalog = DeserializeBackupMetaValue<ProductCatalogSnapshot>(
            metaRows,
            ProductCatalogMetaKey,
            backupEncryptionKey);
        if (backupCatalog is null)
        {
            return null;
        }

        var displaySettings = DeserializeBackupMetaValue<ProductDisplaySettingsSnapshot>(
            metaRows,
            ProductDisplaySettingsMetaKey,
            backupEncryptionKey);
        var backupFileInfo = new FileInfo(normalizedBackupDatabasePath);
        return new ProductBackupPayload(
            normalizedBackupDatabasePath,
            ProductCatalogDefaults.NormalizeCatalog(backupCatalog),
            displaySettings is null ? null : NormalizeProductDisplaySettings(displaySettings),
            backupFileInfo.LastWriteTime,
            HasBackupEncryptionKey(normalizedBackupDatabasePath));
    }

    private static ProductDatabasePreviewResult CreateProductDatabasePreviewResult(ProductBackupPayload payload)
    {
        // Each kind is counted on its own; a product matching none of the three kinds appears only
        // in the total count.
        var singleProductCount = payload.Catalog.Products.Count(product =>
            ProductCatalogProductKinds.IsSingle(product.ProductKind));
        var setProductCount = payload.Catalog.Products.Count(product =>
            ProductCatalogProductKinds.IsSet(product.ProductKind));
        var optionProductCount = payload.Catalog.Products.Count(product =>
            ProductCatalogProductKinds.IsOption(product.ProductKind));

        return new ProductDatabasePreviewResult(
            payload.BackupDatabasePath,
            payload.Catalog.Products.Count,
            singleProductCount,
            setProductCount,
            optionProductCount,
            payload.Catalog.Categories.Count,
            payload.Catalog.ProductMenuLayouts?.Count ?? 0,
            payload.BackupUpdatedAt,
            payload.HasEncryptionKey,
            payload.Catalog,
            payload.DisplaySettings);
    }

    /// <summary>
    /// Builds a catalog that keeps everything in the current one and puts one backup product into
    /// it, with its category and feature tags added.
    /// </summary>
    private static ProductCatalogSnapshot MergeSingleProductCatalog(
        ProductCatalogSnapshot currentCatalog,
        ProductCatalogSnapshot backupCatalog,
        ProductCatalogItemSnapshot restoreProduct)
    {
        var mergedProducts = currentCatalog.Products.ToList();
        var existingIndex = mergedProducts.FindIndex(product =>
            string.Equals(product.ProductId, restoreProduct.ProductId, StringComparison.OrdinalIgnoreCase));
        // An existing product with the same id, compared case-insensitively, is replaced in place
        // so its position is kept; a new one is appended at the end.
        if (existingIndex >= 0)
        {
            mergedProducts[existingIndex] = restoreProduct;
        }
        else
        {
            mergedProducts.Add(restoreProduct);
        }

        // Current categories come first, so Distinct keeps their spelling: current ["Drinks"] with
        // a restored category "drinks" stays ["Drinks"]. The backup's matching category and the
        // product's own category are added only if absent, and blank names are dropped.
        var mergedCategories = currentCatalog.Categories
            .Concat(backupCatalog.Categories.Where(category =>
                string.Equals(category, restoreProduct.Category, StringComparison.OrdinalIgnoreCase)))
            .Append(restoreProduct.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Feature tags are the case-insensitive union of the catalog's tags and the restored
        // product's tags, either list may be null.
        var mergedFeatureTags = (currentCatalog.FeatureTags ?? [])
            .Concat(restoreProduct.FeatureTags ?? [])
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // All other catalog fields come from the current catalog, and the merged result is
        // normalized again.
        return ProductCatalogDefaults.NormalizeCatalog(currentCatalog with
        {
            Categories = mergedCategories,
            Products = mergedProducts,
            FeatureTags = mergedFeatureTags,
        });
    }

    /// <summary>
    /// Cleans every field of display settings loaded from a backup; fields not listed in the
    /// with-expression are carried over unchanged.
    /// </summary>
    private static ProductDisplaySettingsSnapshot NormalizeProductDisplaySettings(ProductDisplaySettingsSnapshot settings)
    {
        var normalizedBankName = InputSecurity.NormalizePlainText(settings.BankName, 60, false);
        var normalizedBankAccountHolderName = InputSecurity.NormalizePlainText(settings.BankAccountHolderName, 60, false);
        var normalizedBankAccountNumber = InputSecurity.NormalizePlainText(settings.BankAccountNumber, 120, false);
        // The Count: 0 pattern is false for null, so only an explicitly empty rule list is
        // normalized without the single bank fields; null or non-empty lists get them passed in.
        var normalizedBankAccountRules = settings.BankAccountRules is { Count: 0 }
            ? ProductDisplayDefaults.NormalizeBankAccountRules(settings.BankAccountRules, null, null, null)
            : ProductDisplayDefaults.NormalizeBankAccountRules(
                settings.BankAccountRules,
                normalizedBankName,
                normalizedBankAccountHolderName,
                normalizedBankAccountNumber);
        var defaultBankAccountRule = ProductDisplayDefaults.ResolveDefaultBankAccountRule(normalizedBankAccountRules);
        // An explicitly empty rule list also clears the single bank fields; otherwise, when a
        // default rule exists, its values overwrite them so both forms agree.
        if (settings.BankAccountRules is { Count: 0 })
        {
            normalizedBankName = string.Empty;
            normalizedBankAccountHolderName = string.Empty;
            normalizedBankAccountNumber = string.Empty;
        }
        else if (defaultBankAccountRule is not null)
        {
            normalizedBankName = defaultBankAccountRule.BankName;
            normalizedBankAccountHolderName = defaultBankAccountRule.BankAccountHolderName;
            normalizedBankAccountNumber = defaultBankAccountRule.BankAccountNumber;
        }

        // The content type and file name are derived only when the image survives validation; a
        // rejected image leaves all three fields empty.
        var normalizedNaverQrImageBase64 = NormalizeProductDisplayImageBase64(settings.NaverPayQrImageBase64);
        var normalizedNaverQrImageContentType = string.IsNullOrWhiteSpace(normalizedNaverQrImageBase64)
            ? string.Empty
            : InputSecurity.NormalizeImageContentType(settings.NaverPayQrImageContentType, settings.NaverPayQrImageFileName);
        var normalizedNaverQrImageFileName = string.IsNullOrWhiteSpace(normalizedNaverQrImageBase64)
            ? string.Empty
            : InputSecurity.BuildSafeImageFileName(
                settings.NaverPayQrImageFileName,
                normalizedNaverQrImageContentType,
                "naver-pay-qr");

        return settings with
        {
            AutumnHeadline = ProductDisplayDefaults.NormalizeAutumnHeadline(settings.AutumnHeadline),
            ChuseokHeadline = settings.ChuseokHeadline is null
                ? null
                : ProductDisplayDefaults.NormalizeChuseokHeadline(settings.ChuseokHeadline),
            BankName = normalizedBankName,
            BankAccountHolderName = normalizedBankAccountHolderName,
            BankAccountNumber = normalizedBankAccountNumber,
            BankAccountRules = normalizedBankAccountRules,
            DisplayMode = ProductDisplayModes.Normalize(settings.DisplayMode),
            CustomFontScale = ProductDisplayDefaults.NormalizeCustomFontScale(settings.CustomFontScale),
            DisplayTheme = ProductDisplayThemes.Normalize(settings.DisplayTheme),
            NaverPayQrImageBase64 = normalizedNaverQrImageBase64,
            NaverPayQrImageFileName = normalizedNaverQrImageFileName,
            NaverPayQrImageContentType = normalizedNaverQrImageContentType,
            BankTransferPrivacyConsentTitle = ProductDisplayDefaults.NormalizeBankTransferPrivacyConsentTitle(
                settings.BankTransferPrivacyConsentTitle),
            BankTransferPrivacyConsentContent = ProductDisplayDefaults.NormalizeBankTransferPrivacyConsentContent(
                settings.BankTransferPrivacyConsentContent),
            ProductNoticeEnabled = settings.ProductNoticeEnabled,
            ProductNoticePosts = ProductDisplayDefaults.NormalizeProductNoticePosts(settings.ProductNoticePosts),
            ProductOrderLimitCount = settings.ProductOrderLimitCount is null
                ? null
                : ProductOrderSettingsPolicy.NormalizeLimitCount(settings.ProductOrderLimitCount),
        };
    }

    /// <summary>
    /// Returns the trimmed base64 text unchanged if it decodes to an accepted raster image,
    /// otherwise an empty string.
    /// </summary>
    private static string NormalizeProductDisplayImageBase64(string? imageBase64)
    {
        var normalized = (imageBase64 ?? string.Empty).Trim();
        // The text length is capped before decoding so oversized input is never decoded.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 3_000_000)
        {
            return string.Empty;
        }

        try
        {
            var imageBytes = Convert.FromBase64String(normalized);
            // 3,000,000 base64 characters decode to at most 2,250,000 bytes, so input that passes
            // the length cap can still be rejected here.
            if (imageBytes.Length > 2_000_000)
            {
                return string.Empty;
            }

            return InputSecurity.TryDetectRasterImageContentType(imageBytes, true, out _)
                ? normalized
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Picks the key for reading a backup: a key file beside the backup if one exists, otherwise
    /// the current store's key.
    /// </summary>
    private string ResolveBackupEncryptionKey(string backupDatabasePath)
    {
        var backupDirectory = Path.GetDirectoryName(backupDatabasePath);
        if (!string.IsNullOrWhiteSpace(backupDirectory))
        {
            // The file name is taken from the store's own key path, so the backup folder must hold
            // a file of the same name.
            var backupEncryptionKeyPath = Path.Combine(backupDirectory, Path.GetFileName(StoragePaths.EncryptionKeyPath));
            if (File.Exists(backupEncryptionKeyPath))
            {
                try
                {
                    return EncryptionServices.LoadOrCreateEncryptionKey(backupEncryptionKeyPath);
                }
                catch (Exception ex)
                {
                    // A key file that exists but cannot be loaded is an error; there is no
                    // fallback to the current key in that case.
                    throw new InvalidOperationException(
                        "백업 폴더의 key.dat 파일을 읽지 못했습니다. 백업 데이터베이스와 같은 폴더의 key.dat가 필요합니다.",
                        ex);
                }
            }
        }

        return GetCurrentEncryptionKey();
    }

    /// <summary>
    /// Same lookup order with an extra first choice: a key supplied by the caller wins, trimmed.
    /// The second value records which of the three sources was used.
    /// </summary>
    private BackupEncryptionKeyResolution ResolveBackupEncryptionKey(string backupDatabasePath, string? providedEncryptionKey)
    {
        if (!string.IsNullOrWhiteSpace(providedEncryptionKey))
        {
            return new BackupEncryptionKeyResolution(providedEncryptionKey.Trim(), "입력한 암호화키");
        }

        var backupDirectory = Path.GetDirectoryName(backupDatabasePath);
        if (!string.IsNullOrWhiteSpace(backupDirectory))
        {
            var backupEncryptionKeyPath = Path.Combine(backupDirectory, Path.GetFileName(StoragePaths.EncryptionKeyPath));
            if (File.Exists(backupEncryptionKeyPath))
            {
                try
                {
                    return new BackupEncryptionKeyResolution(
                        EncryptionServices.LoadOrCreateEncryptionKey(backupEncryptionKeyPath),
                        "백업 폴더 key.dat");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "백업 폴더의 key.dat 파일을 이 서버에서 읽을 수 없습니다. 백업 당시의 암호화키 값을 직접 입력해 주세요.",
                        ex);
                }
            }
        }

        return new BackupEncryptionKeyResolution(GetCurrentEncryptionKey(), "현재 DB서버 암호화키");
    }

    /// <summary>
    /// Checks a caller-supplied backup path and returns its full form only if it is an ordinary
    /// absolute path inside one of the allowed directories, with no reparse point anywhere along
    /// it.
    /// </summary>
    public static string NormalizeApiBackupDatabasePath(
        string? backupDatabasePath,
        IEnumerable<string> allowedDirectories)
    {
        ArgumentNullException.ThrowIfNull(allowedDirectories);

        var rawPath = (backupDatabasePath ?? string.Empty).Trim();
        // Forward slashes are turned into backslashes only for the prefix checks, so "//?/" is
        // caught like "\\?\"; the untouched text is what gets resolved.
        var normalizedSlashes = rawPath.Replace('/', '\\');
        if (!Path.IsPathFullyQualified(rawPath)
            || normalizedSlashes.StartsWith(@"\\?\", StringComparison.Ordinal)
            || normalizedSlashes.StartsWith(@"\\.\", StringComparison.Ordinal)
            || normalizedSlashes.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            throw new ArgumentException("백업 파일은 설정된 백업 폴더의 일반 절대 경로로 선택해 주세요.", nameof(backupDatabasePath));
        }

        var normalized = Path.GetFullPath(rawPath);
        var rootLength = Path.GetPathRoot(normalized)!.Length;
        // Any colon after the root is rejected; for "C:\b\x.backup:s" the root "C:\" has length 3
        // and a colon is found later.
        if (normalized.IndexOf(':', rootLength) >= 0)
        {
            throw new ArgumentException("백업 파일의 대체 데이터 스트림 경로는 사용할 수 없습니다.", nameof(backupDatabasePath));
        }

        var isAllowed = allowedDirectories.Any(directory =>
        {
            // Blank or relative entries in the allowed list never match.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
            {
                return false;
            }

            var normalizedDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            // A bare drive root such as "C:\" is never accepted as an allowed directory; UNC
            // directories starting with "\\" skip this check.
            if (!normalizedDirectory.StartsWith(@"\\", StringComparison.Ordinal)
                && string.Equals(
                    normalizedDirectory,
                    Path.TrimEndingDirectorySeparator(Path.GetPathRoot(normalizedDirectory)!),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A separator is appended before the prefix test so "D:\Backups" allows
            // "D:\Backups\a.backup" but not "D:\Backups2\a.backup".
            var comparableDirectory = Path.EndsInDirectorySeparator(normalizedDirectory)
                ? normalizedDirectory
                : normalizedDirectory + Path.DirectorySeparatorChar;
            return normalized.StartsWith(comparableDirectory, StringComparison.OrdinalIgnoreCase);
        });
        if (!isAllowed)
        {
            throw new UnauthorizedAccessException("선택한 파일이 DB 서버에 설정된 백업 폴더 밖에 있습니다. 해당 백업 폴더로 파일을 옮기거나 DB 서버에서 직접 선택해 주세요.");
        }

        // Walking up with GetDirectoryName ends at the root, which returns null; the stack then
        // yields the root first and the file last.
        var pathSegments = new Stack<string>();
        for (var current = normalized; current is not null; current = Path.GetDirectoryName(current))
        {
            pathSegments.Push(current);
        }
        foreach (var segment in pathSegments)
        {
            // File.GetAttributes throws if any segment does not exist, so a missing file fails
            // here before the final existence check.
            if ((File.GetAttributes(segment) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UnauthorizedAccessException("백업 파일 경로에 연결된 폴더 또는 파일은 사용할 수 없습니다.");
            }
        }

        return NormalizeBackupDatabasePath(normalized);
    }

    /// <summary>
    /// Returns the full path of an existing file or throws FileNotFoundException.
    /// </summary>
    private static string NormalizeBackupDatabasePath(string backupDatabasePath)
    {
        var normalized = Path.GetFullPath((backupDatabasePath ?? string.Empty).Trim());
        if (!File.Exists(normalized))
        {
            throw new FileNotFoundException("선택한 백업 데이터베이스 파일을 찾을 수 없습니다.", normalized);
        }

        return normalized;
    }

    /// <summary>
    /// pg_restore --list only reads the archive's table of contents, so this reads the file without
    /// connecting to a database; no password is passed.
    /// </summary>
    private void ValidateBackupArchiveReadable(string backupDatabasePath)
    {
        RunProcess(GetPgRestorePath(), ["--list", backupDatabasePath], password: null);
    }

    /// <summary>
    /// Tries the key on the first encrypted value found in the backup; a backup with no such value
    /// passes without any check.
    /// </summary>
    private void ValidateBackupEncryptionKey(string backupDatabasePath, string? backupEncryptionKey)
    {
        var encryptedPayload = TryExtractFirstEncryptedPayload(backupDatabasePath);
        if (encryptedPayload is null)
        {
            return;
        }

        try
        {
            EncryptionServices.Decrypt(encryptedPayload, backupEncryptionKey);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("백업 데이터를 복호화할 수 없습니다. 백업 당시의 암호화키 값을 입력해 주세요.", ex);
        }
    }

    /// <summary>
    /// Returns 0 when the backup has no catalog value; otherwise it counts products after
    /// normalization.
    /// </summary>
    private int CountBackupProducts(string backupDatabasePath, string? backupEncryptionKey)
    {
        var metaRows = ExtractMetaRowsFromBackup(backupDatabasePath);
        var catalog = DeserializeBackupMetaValue<ProductCatalogSnapshot>(metaRows, ProductCatalogMetaKey, backupEncryptionKey);
        return catalog is null
            ? 0
            : ProductCatalogDefaults.NormalizeCatalog(catalog).Products.Count;
    }

    private int CountBackupTableRows(string backupDatabasePath, string tableName)
    {
        return ExtractBackupCopyRows(backupDatabasePath, tableName).Count;
    }

    private string? TryExtractFirstEncryptedPayload(string backupDatabasePath)
    {
        // Tables are tried in this order with the zero-based column holding the payload; each
        // table costs its own pg_restore run.
        var candidates = new[]
        {
            ("seat_layouts", 2),
            ("members", 2),
            ("meta", 1),
        };

        foreach (var (tableName, columnIndex) in candidates)
        {
            foreach (var row in ExtractBackupCopyRows(backupDatabasePath, tableName))
            {
                // Rows too short to have the column are skipped.
                if (row.Length <= columnIndex)
                {
                    continue;
                }

                var payload = row[columnIndex];
                if (IsEncryptedPayload(payload))
                {
                    return payload;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// --data-only with --file - makes pg_restore write that table's data as a SQL script to
    /// standard output, which is then parsed.
    /// </summary>
    private List<string[]> ExtractBackupCopyRows(string backupDatabasePath, string tableName)
    {
        var restoreOutput = RunProcess(
            GetPgRestorePath(),
            ["--data-only", "--table", tableName, "--file", "-", backupDatabasePath],
            password: null);
        return ParseBackupCopyRows(restoreOutput, tableName);
    }

    private string GetPgRestorePath()
    {
        var pgRestorePath = Path.Combine(_profile.BinDirectory, "pg_restore.exe");
        if (!File.Exists(pgRestorePath))
        {
            throw new FileNotFoundException("pg_restore.exe was not found.", pgRestorePath);
        }

        return pgRestorePath;
    }

    /// <summary>
    /// A value counts as encrypted when it is valid base64 and its first decoded byte is 1;
    /// anything that fails to decode is treated as plain.
    /// </summary>
    private static bool IsEncryptedPayload(string payload)
    {
        try
        {
            var bytes = Convert.FromBase64String(payload);
            return bytes.Length > 0 && bytes[0] == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects the data lines of the first COPY block for the table, whether or not it is
    /// qualified with public, up to the "\." terminator.
    /// </summary>
    private static List<string[]> ParseBackupCopyRows(string restoreOutput, string tableName)
    {
        using var reader = new StringReader(restoreOutput);
        var rows = new List<string[]>();
        var inTargetCopy = false;
        var copyPrefix = $"COPY public.{tableName} ";
        var unqualifiedCopyPrefix = $"COPY {tableName} ";

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (!inTargetCopy)
            {
                // The trailing space in the prefix keeps a table named meta from matching a COPY
                // for a table such as metadata.
                if (line.StartsWith(copyPrefix, StringComparison.Ordinal)
                    || line.StartsWith(unqualifiedCopyPrefix, StringComparison.Ordinal))
                {
                    inTargetCopy = true;
                }

                continue;
            }

            if (string.Equals(line, @"\.", StringComparison.Ordinal))
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Each line is split on tabs and every field is passed through
            // UnescapePostgresCopyText, so "a\tb" becomes two fields.
            rows.Add(line.Split('\t').Select(UnescapePostgresCopyText).ToArray());
        }

        return rows;
    }

    /// <summary>
    /// Only checks that a key file named like the store's own sits beside the backup; the file is
    /// not read.
    /// </summary>
    private static bool HasBackupEncryptionKey(string backupDatabasePath)
    {
        var backupDirectory = Path.GetDirectoryName(backupDatabasePath);
        return !string.IsNullOrWhiteSpace(backupDirectory)
            && File.Exists(Path.Combine(backupDirectory, Path.GetFileName(StoragePaths.EncryptionKeyPath)));
    }

    private List<SeatLayoutSnapshot> ExtractSeatLayoutsFromBackup(string backupDatabasePath, string? backupEncryptionKey)
    {
        var pgRestorePath = Path.Combine(_profile.BinDirectory, "pg_restore.exe");
        if (!File.Exists(pgRestorePath))
        {
            throw new FileNotFoundException("pg_restore.exe was not found.", pgRestorePath);
        }

        var restoreOutput = RunProcess(
            pgRestorePath,
            ["--data-only", "--table", "seat_layouts", "--file", "-", backupDatabasePath],
            password: null);

        // Rows are ordered by their stored sort order before only the seat snapshots are kept.
        return ParseSeatLayoutBackupRows(restoreOutput, backupEncryptionKey)
            .OrderBy(row => row.SortOrder)
            .Select(row => row.Seat)
            .ToList();
    }

    private Dictionary<string, string?> ExtractMetaRowsFromBackup(string backupDatabasePath)
    {
        var pgRestorePath = Path.Combine(_profile.BinDirectory, "pg_restore.exe");
        if (!File.Exists(pgRestorePath))
        {
            throw new FileNotFoundException("pg_restore.exe was not found.", pgRestorePath);
        }

        var restoreOutput = RunProcess(
            pgRestorePath,
            ["--data-only", "--table", "meta", "--file", "-", backupDatabasePath],
            password: null);

        return ParseMetaBackupRows(restoreOutput);
    }

    /// <summary>
    /// Reads the meta table's COPY block into a case-insensitive map from the first column to the
    /// second.
    /// </summary>
    private static Dictionary<string, string?> ParseMetaBackupRows(string restoreOutput)
    {
        using var reader = new StringReader(restoreOutput);
        var rows = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var inTargetCopy = false;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (!inTargetCopy)
            {
                if (line.StartsWith("COPY public.meta ", StringComparison.Ordinal)
                    || line.StartsWith("COPY meta ", StringComparison.Ordinal))
                {
                    inTargetCopy = true;
                }

                continue;
            }

            if (string.Equals(line, @"\.", StringComparison.Ordinal))
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var columns = line.Split('\t');
            // Lines with fewer than two fields and rows with a blank key are skipped; a repeated
            // key keeps the last value seen.
            if (columns.Length < 2)
            {
                continue;
            }

            var key = UnescapePostgresCopyText(columns[0]);
            var value = UnescapePostgresCopyText(columns[1]);
            if (!string.IsNullOrWhiteSpace(key))
            {
                rows[key] = value;
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns default when the key is missing or its value is blank.
    /// </summary>
    private static T? DeserializeBackupMetaValue<T>(
        IReadOnlyDictionary<string, string?> metaRows,
        string metaKey,
        string? backupEncryptionKey)
    {
        if (!metaRows.TryGetValue(metaKey, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
        {
            return default;
        }

        try
        {
            // The value is first decrypted and then deserialized.
            var decryptedValue = EncryptionServices.Decrypt(rawValue, backupEncryptionKey);
            return JsonSerializer.Deserialize<T>(decryptedValue, SerializerOptions);
        }
        catch
        {
            // If decryption or deserialization throws, the raw value is parsed as JSON instead; an
            // exception from this second attempt reaches the caller.
            return JsonSerializer.Deserialize<T>(rawValue, SerializerOptions);
        }
    }

}
