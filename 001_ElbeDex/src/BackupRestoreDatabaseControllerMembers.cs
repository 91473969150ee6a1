/*
 * Immutable records that report a backup preview or a finished restore, holding the paths,
 * timestamp, file size, key presence and counts for each category.
 */
namespace ElbeDex;

public sealed record DatabaseBackupPreviewResult(
    string BackupDatabasePath,
    DateTime? BackupUpdatedAt,
    long FileSizeBytes,
    bool HasEncryptionKeyFile,
    string EncryptionKeySource,
    int SeatCount,
    int MemberCount,
    int ProductCount);

/// <summary>
/// RestoredRfFileCount defaults to zero, so a caller may leave out the last argument.
/// </summary>
public sealed record DatabaseRestoreResult(
    string BackupDatabasePath,
    string SafetyBackupPath,
    int RestoredSeatCount,
    int RestoredMemberCount,
    int RestoredProductCount,
    int RestoredImageFileCount,
    int RestoredRfFileCount = 0);
