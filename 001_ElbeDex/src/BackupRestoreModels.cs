/*
 * Immutable request and result records that carry a backup path, with optional flags, and list
 * backup metadata such as folder, display name, size and key presence.
 */
namespace ElbeDex;

/// <summary>
/// PreserveCurrentRuntime is true when the caller does not supply it.
/// </summary>
public sealed record SeatLayoutDatabaseRestoreRequest(
    string BackupDatabasePath,
    bool PreserveCurrentRuntime = true);

public sealed record SeatLayoutDatabaseBackupInfo(
    string BackupDatabasePath,
    string BackupFolderPath,
    string DisplayName,
    DateTime? BackupUpdatedAt,
    long FileSizeBytes,
    bool HasEncryptionKey);

public sealed record SeatLayoutDatabaseBackupListResult(
    List<SeatLayoutDatabaseBackupInfo> Backups);

public sealed record SeatLayoutDatabasePreviewRequest(
    string BackupDatabasePath);
