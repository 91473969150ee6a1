/*
 * Defines the request and result records used when previewing or restoring products from a product
 * database backup file.
 */
namespace ElbeDex;

/// <summary>
/// 상품 DB 백업 파일의 상품 데이터·카테고리·상품 등록/설정 미리보기 결과입니다.
/// </summary>
public sealed record ProductDatabasePreviewResult(
    string BackupDatabasePath,
    int ProductCount,
    int SingleProductCount,
    int SetProductCount,
    int OptionProductCount,
    int CategoryCount,
    int MenuLayoutCount,
    DateTime? BackupUpdatedAt,
    bool HasEncryptionKey,
    ProductCatalogSnapshot Catalog,
    ProductDisplaySettingsSnapshot ProductDisplaySettings);

public sealed record ProductDatabaseRestoreSingleRequest(string BackupDatabasePath, string ProductId);

/// <summary>
/// RestoreProductDisplaySettings defaults to true when the caller omits it.
/// </summary>
public sealed record ProductDatabaseRestoreAllRequest(string BackupDatabasePath, bool RestoreProductDisplaySettings = true);

/// <summary>
/// Reports product counts before and after the restore, a safety backup path, and whether display
/// settings were restored.
/// </summary>
public sealed record ProductDatabaseRestoreResult(
    int PreviousProductCount,
    int RestoredProductCount,
    int AvailableProductCount,
    int RestoredImageCount,
    string SafetyBackupPath,
    ProductCatalogSnapshot Catalog,
    bool RestoredProductDisplaySettings);
