/*
 * Immutable records describe cloud backup state: each store's usage, quota and entries nest inside
 * an admin summary that adds a total.
 */
namespace ElbeDex;

public sealed record CloudBackupStoreStatusSnapshot(
    string StoreId,
    string StoreName,
    long UsedBytes,
    long QuotaBytes,
    int DatabaseBackupCount,
    string LastDatabaseBackupAtUtc,
    string LastAssetsBackupAtUtc,
    List<CloudBackupEntrySnapshot> Entries);

public sealed record CloudBackupAdminSummarySnapshot(
    List<CloudBackupStoreStatusSnapshot> Stores,
    long TotalUsedBytes,
    string GeneratedAtUtc);

/// <summary>
/// Entry defaults to null and RetryAfterSeconds to 0 when a caller omits them.
/// </summary>
public sealed record CloudBackupUploadResult(
    bool Success,
    string Message,
    CloudBackupEntrySnapshot? Entry = null,
    int RetryAfterSeconds = 0);
