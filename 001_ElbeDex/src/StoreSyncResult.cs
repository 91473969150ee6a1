/*
 * Positional records that carry data about database backups: a preview and a restore of seat
 * layouts, a list of product database backups, and a request naming one backup to preview.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record SeatLayoutDatabasePreviewResult(
    string BackupDatabasePath,
    int SeatCount,
    DateTime? BackupUpdatedAt,
    bool HasEncryptionKey,
    List<SeatLayoutSnapshot> Seats);

/// <summary>
/// Seat counts are reported before the restore, as restored, and at the end.
/// </summary>
public sealed record SeatLayoutDatabaseRestoreResult(
    int BeforeSeatCount,
    int RestoredSeatCount,
    int FinalSeatCount,
    string SafetyBackupPath,
    List<SeatLayoutSnapshot> Seats);

/// <summary>
/// BackupUpdatedAt is nullable, so a backup can have no known time.
/// </summary>
public sealed record ProductDatabaseBackupInfo(
    string BackupDatabasePath,
    string BackupFolderPath,
    string DisplayName,
    DateTime? BackupUpdatedAt,
    long FileSizeBytes,
    bool HasEncryptionKey);

public sealed record ProductDatabaseBackupListResult(List<ProductDatabaseBackupInfo> Backups);

public sealed record ProductDatabasePreviewRequest(string BackupDatabasePath);
