/*
 * Frees disk space by deleting expired update artifacts, cached media, old camera clip folders,
 * surplus backups and old or oversized logs, then removing empty directories. Each pass turns a
 * retention window into a cutoff by subtracting it from one UTC "now" and compares file or
 * directory last-write times against it, sometimes also keeping only the newest N entries. Every
 * deletion goes through the two TryDelete helpers, which add to a single accumulator passed down
 * the whole run; its totals become the returned result. Enumeration, timestamp and delete failures
 * are swallowed, so a run removes what it can and never throws for a single bad path.
 */
using System.Globalization;

namespace ElbeDex;

public static class PlatformStorageCleaner
{
    /// <summary>
    /// Each retention window is subtracted from "now" to form a cutoff; an entry whose last write
    /// time is earlier than that cutoff becomes eligible for deletion.
    /// </summary>
    private static readonly TimeSpan AppUpdateStagingRetention = TimeSpan.FromHours(12);
    private static readonly TimeSpan AppUpdateDownloadRetention = TimeSpan.FromDays(7);
    private static readonly TimeSpan AppUpdatePackageRetention = TimeSpan.FromDays(14);
    private static readonly TimeSpan ComponentUpdateLeftoverRetention = TimeSpan.FromHours(24);
    private static readonly TimeSpan UpdaterTempExtractionRetention = TimeSpan.FromHours(24);
    private static readonly TimeSpan EmptyUpdateDirectoryRetention = TimeSpan.FromHours(1);
    private const string UpdaterTempExtractionPrefix = "pccafe-update-";
    private static readonly TimeSpan CctvClipRetention = TimeSpan.FromDays(14);
    private static readonly TimeSpan CctvClipCacheRetention = TimeSpan.FromDays(3);
    private static readonly TimeSpan PaidGameImageCacheRetention = TimeSpan.FromDays(30);
    private static readonly TimeSpan RestoreBackupRetention = TimeSpan.FromDays(14);
    private static readonly TimeSpan RuntimeLogRetention = TimeSpan.FromDays(14);
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes; a numbered rotated log archive larger than this is deleted
    /// whatever its age.
    /// </summary>
    private const long MaxRuntimeLogArchiveBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Count of newest entries per app or backup root that may survive, and only while they are
    /// also inside their retention window.
    /// </summary>
    private const int RetainedAppUpdateDownloadsPerApp = 1;
    private const int RetainedAppUpdatePackagesPerApp = 1;
    private const int RetainedRestoreBackupsPerRoot = 5;

    /// <summary>
    /// A supplied time of Local or Unspecified kind is converted as local time to UTC, so every
    /// cutoff in the run comes from one fixed instant. The empty-directory sweep runs last so that
    /// folders emptied by the earlier passes can be removed in the same call.
    /// </summary>
    public static PlatformStorageCleanupResult Cleanup(DateTime? utcNow = null)
    {
        var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
        var accumulator = new CleanupAccumulator();
        CleanupAppUpdateArtifactsCore(AppUpdateArtifactCleanupLocations.CreateDefault(), now, accumulator);
        PruneFilesOlderThan(StoragePaths.CctvClipCacheDirectory, now - CctvClipCacheRetention, accumulator);
        PruneFilesOlderThan(StoragePaths.PaidGameCompanyIconCacheDirectory, now - PaidGameImageCacheRetention, accumulator);
        PruneFilesOlderThan(StoragePaths.PaidGameThumbnailCacheDirectory, now - PaidGameImageCacheRetention, accumulator);
        PruneCctvClips(now, accumulator);
        PruneRestoreBackups(now, accumulator);
        PruneRuntimeLogs(now, accumulator);
        // A cutoff of DateTime.MaxValue makes every empty subdirectory of the base directory
        // eligible, whatever its age; the base directory itself is never listed and so never
        // removed.
        DeleteEmptyDirectories(StoragePaths.BaseDirectory, accumulator);
        return new PlatformStorageCleanupResult(accumulator.DeletedFiles, accumulator.DeletedDirectories, accumulator.DeletedBytes);
    }

    public static PlatformStorageCleanupResult CleanupAppUpdateArtifacts(DateTime? utcNow = null)
    {
        return CleanupAppUpdateArtifacts(AppUpdateArtifactCleanupLocations.CreateDefault(), utcNow);
    }

    public static PlatformStorageCleanupResult CleanupAppUpdateArtifacts(
        AppUpdateArtifactCleanupLocations locations,
        DateTime? utcNow = null)
    {
        var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
        var accumulator = new CleanupAccumulator();
        CleanupAppUpdateArtifactsCore(locations, now, accumulator);
        return new PlatformStorageCleanupResult(accumulator.DeletedFiles, accumulator.DeletedDirectories, accumulator.DeletedBytes);
    }

    /// <summary>
    /// Files are pruned before directories, so folders emptied here can be swept by the
    /// empty-directory steps at the end. Each step runs isolated, so an exception in one package
    /// root does not skip the rest.
    /// </summary>
    private static void CleanupAppUpdateArtifactsCore(
        AppUpdateArtifactCleanupLocations locations,
        DateTime now,
        CleanupAccumulator accumulator)
    {
        RunIsolated(() => PruneFilesOlderThan(locations.StagingDirectory, now - AppUpdateStagingRetention, accumulator));
        RunIsolated(() => PruneAppUpdateDownloads(locations.DownloadsDirectory, now, accumulator));
        foreach (var packageRoot in locations.PackageRootDirectories)
        {
            RunIsolated(() => PruneAppUpdatePackages(packageRoot, now, accumulator));
        }

        RunIsolated(() => PruneComponentUpdateLeftovers(locations.ComponentsDirectory, now, accumulator));
        RunIsolated(() => PruneUpdaterTempExtractions(locations.TempStagingRootDirectory, now, accumulator));

        // An empty update directory written within the last hour is left in place.
        var emptyDirectoryCutoff = now - EmptyUpdateDirectoryRetention;
        RunIsolated(() => DeleteEmptyDirectoriesOlderThan(locations.StagingDirectory, emptyDirectoryCutoff, accumulator));
        RunIsolated(() => DeleteEmptyDirectoriesOlderThan(locations.DownloadsDirectory, emptyDirectoryCutoff, accumulator));
        foreach (var packageRoot in locations.PackageRootDirectories)
        {
            RunIsolated(() => DeleteEmptyDirectoriesOlderThan(packageRoot, emptyDirectoryCutoff, accumulator));
        }
    }

    /// <summary>
    /// Swallows any exception from the step so the caller carries on with the next one.
    /// </summary>
    private static void RunIsolated(Action cleanupStep)
    {
        try
        {
            cleanupStep();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Version folders are sorted newest first, and only the newest can survive, and only if it was
    /// written within seven days. Example: folders aged 1, 3 and 10 days keep the 1-day one and
    /// delete the other two; a single folder aged 10 days is deleted too. A folder whose timestamp
    /// cannot be read gets DateTime.MinValue, sorts last and counts as expired.
    /// </summary>
    private static void PruneAppUpdateDownloads(string downloadsDirectory, DateTime now, CleanupAccumulator accumulator)
    {
        if (string.IsNullOrWhiteSpace(downloadsDirectory) || !Directory.Exists(downloadsDirectory))
        {
            return;
        }

        var cutoff = now - AppUpdateDownloadRetention;
        foreach (var appDirectory in SafeEnumerateDirectories(downloadsDirectory))
        {
            var versionDirectories = SafeEnumerateDirectories(appDirectory)
                .Select(path => (Path: path, Updated: SafeGetDirectoryLastWriteTimeUtc(path)))
                .OrderByDescending(directory => directory.Updated)
                .ToList();

            for (var index = 0; index < versionDirectories.Count; index++)
            {
                var directory = versionDirectories[index];
                if (index >= RetainedAppUpdateDownloadsPerApp || directory.Updated < cutoff)
                {
                    TryDeleteDirectory(directory.Path, accumulator);
                }
            }
        }
    }

    /// <summary>
    /// Only top-level zip files in each app folder are considered. The package named by
    /// manifest.json is skipped but still takes up a slot in the newest-first index. If it is the
    /// newest, the next zip sits at index 1 and is deleted even when recent.
    /// </summary>
    private static void PruneAppUpdatePackages(string packagesRootDirectory, DateTime now, CleanupAccumulator accumulator)
    {
        if (string.IsNullOrWhiteSpace(packagesRootDirectory) || !Directory.Exists(packagesRootDirectory))
        {
            return;
        }

        var cutoff = now - AppUpdatePackageRetention;
        foreach (var appDirectory in SafeEnumerateDirectories(packagesRootDirectory))
        {
            var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var manifestPath = Path.Combine(appDirectory, "manifest.json");
            protectedFiles.Add(manifestPath);
            TryProtectManifestPackage(manifestPath, protectedFiles);

            var packageFiles = SafeEnumerateFiles(appDirectory, "*.zip")
                .Select(path => (Path: path, Updated: SafeGetFileLastWriteTimeUtc(path)))
                .OrderByDescending(file => file.Updated)
                .ToList();

            for (var index = 0; index < packageFiles.Count; index++)
            {
                var file = packageFiles[index];
                if (protectedFiles.Contains(file.Path))
                {
                    continue;
                }

                if (index >= RetainedAppUpdatePackagesPerApp || file.Updated < cutoff)
                {
                    TryDeleteFile(file.Path, accumulator);
                }
            }
        }
    }

    /// <summary>
    /// Path.GetFileName drops any directory part of the named package, so only a file inside the
    /// manifest's own folder can be protected. Web defaults make property matching
    /// case-insensitive. A missing, unreadable or invalid manifest leaves just the manifest path in
    /// the set.
    /// </summary>
    private static void TryProtectManifestPackage(string manifestPath, HashSet<string> protectedFiles)
    {
        try
        {
            if (!File.Exists(manifestPath))
            {
                return;
            }

            var json = File.ReadAllText(manifestPath);
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<AppUpdateManifestSnapshot>(
                json,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            var packageFileName = Path.GetFileName(snapshot?.PackageFileName ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(packageFileName))
            {
                protectedFiles.Add(Path.Combine(Path.GetDirectoryName(manifestPath)!, packageFileName));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Leftover folders are grouped by base name. A backup whose base folder no longer exists is
    /// always kept as the only recovery copy. Any other leftover is deleted once it is older than
    /// 24 hours.
    /// </summary>
    private static void PruneComponentUpdateLeftovers(string componentsDirectory, DateTime now, CleanupAccumulator accumulator)
    {
        if (string.IsNullOrWhiteSpace(componentsDirectory) || !Directory.Exists(componentsDirectory))
        {
            return;
        }

        var cutoff = now - ComponentUpdateLeftoverRetention;
        var leftovers = new List<(string Path, string BaseName, bool IsBackup, DateTime Updated)>();
        foreach (var path in SafeEnumerateDirectories(componentsDirectory))
        {
            var name = Path.GetFileName(path);
            if (!TryParseComponentLeftoverName(name, out var baseName, out var isBackup))
            {
                continue;
            }

            leftovers.Add((path, baseName, isBackup, SafeGetDirectoryLastWriteTimeUtc(path)));
        }

        foreach (var group in leftovers.GroupBy(entry => entry.BaseName, StringComparer.OrdinalIgnoreCase))
        {
            var baseDirectoryExists = Directory.Exists(Path.Combine(componentsDirectory, group.Key));
            foreach (var entry in group)
            {
                // Example: "plugin.backup-<32 hex>" with no "plugin" folder beside it is kept
                // however old it is.
                var isRecoveryOnlyBackup = !baseDirectoryExists && entry.IsBackup;
                if (isRecoveryOnlyBackup || entry.Updated >= cutoff)
                {
                    continue;
                }

                TryDeleteDirectory(entry.Path, accumulator);
            }
        }
    }

    /// <summary>
    /// A ".staging-" marker is looked for first; only when it is absent is ".backup-" tried, which
    /// marks the entry as a backup. The marker must not start the name, so the base is never empty.
    /// The text after it must be exactly 32 hex digits. Example: "cam.staging-" followed by 32 hex
    /// digits gives base "cam" with isBackup false.
    /// </summary>
    private static bool TryParseComponentLeftoverName(string name, out string baseName, out bool isBackup)
    {
        baseName = string.Empty;
        isBackup = false;
        var marker = name.IndexOf(".staging-", StringComparison.OrdinalIgnoreCase);
        var markerLength = ".staging-".Length;
        if (marker < 0)
        {
            marker = name.IndexOf(".backup-", StringComparison.OrdinalIgnoreCase);
            markerLength = ".backup-".Length;
            isBackup = true;
        }

        if (marker <= 0)
        {
            return false;
        }

        var suffix = name[(marker + markerLength)..];
        if (suffix.Length != 32 || suffix.Any(character => !Uri.IsHexDigit(character)))
        {
            return false;
        }

        baseName = name[..marker];
        return true;
    }

    /// <summary>
    /// Only directories named with the prefix followed by exactly 32 hex digits and last written
    /// more than 24 hours ago are deleted; every other entry in the temp root is left alone.
    /// </summary>
    private static void PruneUpdaterTempExtractions(string tempRootDirectory, DateTime now, CleanupAccumulator accumulator)
    {
        if (string.IsNullOrWhiteSpace(tempRootDirectory) || !Directory.Exists(tempRootDirectory))
        {
            return;
        }

        var cutoff = now - UpdaterTempExtractionRetention;
        foreach (var path in SafeEnumerateDirectories(tempRootDirectory))
        {
            var name = Path.GetFileName(path);
            if (!name.StartsWith(UpdaterTempExtractionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var suffix = name[UpdaterTempExtractionPrefix.Length..];
            if (suffix.Length != 32 ||
                suffix.Any(character => !Uri.IsHexDigit(character)) ||
                SafeGetDirectoryLastWriteTimeUtc(path) >= cutoff)
            {
                continue;
            }

            TryDeleteDirectory(path, accumulator);
        }
    }

    /// <summary>
    /// DateTime.MinValue on failure makes the entry sort as oldest and fall before every cutoff.
    /// </summary>
    private static DateTime SafeGetDirectoryLastWriteTimeUtc(string path)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    private static DateTime SafeGetFileLastWriteTimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Day folders named yyyyMMdd are read as local midnight, converted to UTC and deleted when
    /// older than 14 days. Folders with other names are skipped. The catalog is pruned afterwards
    /// so it drops clips that were just removed.
    /// </summary>
    private static void PruneCctvClips(DateTime now, CleanupAccumulator accumulator)
    {
        if (!Directory.Exists(StoragePaths.CctvClipsDirectory))
        {
            return;
        }

        var cutoff = now - CctvClipRetention;
        foreach (var dayDirectory in SafeEnumerateDirectories(StoragePaths.CctvClipsDirectory))
        {
            if (!DateTime.TryParseExact(
                    Path.GetFileName(dayDirectory),
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out var day) ||
                day.ToUniversalTime() >= cutoff)
            {
                continue;
            }

            TryDeleteDirectory(dayDirectory, accumulator);
        }

        PruneMissingCctvCatalog();
    }

    /// <summary>
    /// The catalog is rewritten only when at least one clip no longer resolves to a file, so an
    /// unchanged catalog is not saved again.
    /// </summary>
    private static void PruneMissingCctvCatalog()
    {
        try
        {
            var catalog = CctvClipStore.LoadCatalog();
            var livingClips = catalog.Clips
                .Where(clip => CctvClipStore.TryResolveClipFilePath(clip, out _))
                .ToList();
            if (livingClips.Count != catalog.Clips.Count)
            {
                CctvClipStore.SaveCatalog(new CctvClipCatalogSnapshot(livingClips));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each root keeps at most its five newest top-level entries, files and folders ranked
    /// together, and only those inside 14 days. Example: seven recent entries lose the sixth and
    /// seventh. A six-week-old entry is deleted even when it is the newest.
    /// </summary>
    private static void PruneRestoreBackups(DateTime now, CleanupAccumulator accumulator)
    {
        string[] roots =
        [
            "database-restore-backups",
            "product-restore-backups",
            "seat-restore-backups",
            "maintenance-backups",
            "emergency-backups",
            "backups"
        ];
        var cutoff = now - RestoreBackupRetention;
        foreach (var rootName in roots)
        {
            var root = Path.Combine(StoragePaths.BaseDirectory, rootName);
            if (!Directory.Exists(root))
            {
                continue;
            }

            var entries = SafeEnumerateBackupEntries(root)
                .OrderByDescending(entry => entry.Updated)
                .ToList();
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                if (index < RetainedRestoreBackupsPerRoot && entry.Updated >= cutoff)
                {
                    continue;
                }

                if (entry.IsDirectory)
                {
                    TryDeleteDirectory(entry.Path, accumulator);
                }
                else
                {
                    TryDeleteFile(entry.Path, accumulator);
                }
            }
        }
    }

    /// <summary>
    /// An entry whose timestamp cannot be read is not yielded at all, so it is neither deleted nor
    /// counted toward the five kept.
    /// </summary>
    private static IEnumerable<(string Path, bool IsDirectory, DateTime Updated)> SafeEnumerateBackupEntries(string root)
    {
        foreach (var directory in SafeEnumerateDirectories(root))
        {
            DateTime updated;
            try { updated = Directory.GetLastWriteTimeUtc(directory); }
            catch { continue; }
            yield return (directory, true, updated);
        }

        foreach (var file in SafeEnumerateFiles(root, "*"))
        {
            DateTime updated;
            try { updated = File.GetLastWriteTimeUtc(file); }
            catch { continue; }
            yield return (file, false, updated);
        }
    }

    /// <summary>
    /// Walks all subfolders. A file is deleted when older than 14 days, or when its extension is
    /// purely digits and it exceeds the size cap. Example: "app.log.3" has extension ".3" and
    /// counts as a rotated archive. NumberStyles.None rejects signs and spaces, and a file with no
    /// extension is not an archive.
    /// </summary>
    private static void PruneRuntimeLogs(DateTime now, CleanupAccumulator accumulator)
    {
        if (!Directory.Exists(StoragePaths.LogsDirectory))
        {
            return;
        }

        var cutoff = now - RuntimeLogRetention;
        foreach (var path in SafeEnumerateFiles(StoragePaths.LogsDirectory, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = new FileInfo(path);
                var isRotatedArchive = int.TryParse(
                    info.Extension.TrimStart('.'),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _);
                if (info.LastWriteTimeUtc < cutoff ||
                    (isRotatedArchive && info.Length > MaxRuntimeLogArchiveBytes))
                {
                    TryDeleteFile(info.FullName, accumulator);
                }
            }
            catch
            {
            }
        }
    }

    private static void PruneFilesOlderThan(string directory, DateTime cutoffUtc, CleanupAccumulator accumulator)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var path in SafeEnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                {
                    TryDeleteFile(path, accumulator);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Deletes empty subdirectories of any age.
    /// </summary>
    private static void DeleteEmptyDirectories(string root, CleanupAccumulator accumulator)
    {
        DeleteEmptyDirectoriesOlderThan(root, DateTime.MaxValue, accumulator);
    }

    private static void DeleteEmptyDirectoriesOlderThan(
        string root,
        DateTime cutoffUtc,
        CleanupAccumulator accumulator)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        // Longest paths come first, so children are visited before their parents and a parent
        // emptied by those deletions is seen as empty when its turn comes.
        foreach (var directory in SafeEnumerateDirectories(root, SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length))
        {
            try
            {
                if (SafeGetDirectoryLastWriteTimeUtc(directory) >= cutoffUtc ||
                    Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    continue;
                }

                Directory.Delete(directory);
                accumulator.DeletedDirectories++;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// ToList runs the whole enumeration inside the try, so access errors raised during iteration
    /// are caught and an empty list is returned.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(
        string directory,
        string pattern,
        SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        try
        {
            return Directory.EnumerateFiles(directory, pattern, searchOption).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(
        string directory,
        SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        try
        {
            return Directory.EnumerateDirectories(directory, "*", searchOption).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The size is read before deletion and the counters change only after File.Delete returns. A
    /// path that no longer exists still counts as one file of zero bytes, because File.Delete does
    /// not throw for a missing file.
    /// </summary>
    private static void TryDeleteFile(string path, CleanupAccumulator accumulator)
    {
        try
        {
            var length = File.Exists(path) ? new FileInfo(path).Length : 0L;
            File.Delete(path);
            accumulator.DeletedFiles++;
            accumulator.DeletedBytes += Math.Max(0L, length);
        }
        catch
        {
        }
    }

    /// <summary>
    /// File count and total size are gathered recursively before the recursive delete. If the
    /// delete throws, nothing is added, even if part of the tree was already removed. Nested
    /// subfolders are not counted; only this one directory is.
    /// </summary>
    private static void TryDeleteDirectory(string path, CleanupAccumulator accumulator)
    {
        try
        {
            var files = SafeEnumerateFiles(path, "*", SearchOption.AllDirectories);
            var length = files.Sum(file =>
            {
                try { return new FileInfo(file).Length; }
                catch { return 0L; }
            });
            var count = files.Count();
            Directory.Delete(path, recursive: true);
            accumulator.DeletedDirectories++;
            accumulator.DeletedFiles += count;
            accumulator.DeletedBytes += Math.Max(0L, length);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One instance is made per public call and shared by every step, so the result totals the
    /// whole run.
    /// </summary>
    private sealed class CleanupAccumulator
    {
        public int DeletedFiles { get; set; }
        public int DeletedDirectories { get; set; }
        public long DeletedBytes { get; set; }
    }
}
