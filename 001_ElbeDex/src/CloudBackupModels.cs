/*
 * Holds the cloud backup kinds, size limits, backup intervals and the record describing one stored
 * backup.
 */
namespace ElbeDex;

public static class CloudBackupKinds
{
    public const string Database = "database";
    public const string Assets = "assets";

    /// <summary>
    /// Any value other than "assets", ignoring case and surrounding spaces, becomes database; this
    /// includes null and empty input.
    /// </summary>
    public static string Normalize(string kind)
    {
        return string.Equals((kind ?? string.Empty).Trim(), Assets, StringComparison.OrdinalIgnoreCase)
            ? Assets
            : Database;
    }
}

public static class CloudBackupDefaults
{
    /// <summary>
    /// The L suffix keeps the product in long: 10 GiB is 10,737,418,240 bytes, and even the 2 GiB
    /// limits, 2,147,483,648 bytes, are one more than int.MaxValue.
    /// </summary>
    public const long StoreQuotaBytes = 10L * 1024 * 1024 * 1024;
    public const long MaxDatabaseArchiveBytes = 2L * 1024 * 1024 * 1024;
    public const long MaxAssetsArchiveBytes = 2L * 1024 * 1024 * 1024;
    public static readonly TimeSpan DatabaseBackupInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan AssetsBackupInterval = TimeSpan.FromDays(1);
}

public sealed record CloudBackupEntrySnapshot(
    string EntryId,
    string StoreId,
    string Kind,
    string FileName,
    long SizeBytes,
    string ContentHash,
    string CreatedAtUtc);
