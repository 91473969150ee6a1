/*
 * Describes cleanup of app-update leftovers. One record reports how many files, directories and
 * bytes were removed. The other gathers the directories to scan. CreateDefault fills it from the
 * storage paths, the package roots enumerated at that moment, and the system temp folder.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElbeDex;

public sealed record PlatformStorageCleanupResult(int DeletedFiles, int DeletedDirectories, long DeletedBytes);

public sealed record AppUpdateArtifactCleanupLocations(
    string StagingDirectory,
    string DownloadsDirectory,
    IReadOnlyList<string> PackageRootDirectories,
    string ComponentsDirectory,
    string TempStagingRootDirectory)
{
    public static AppUpdateArtifactCleanupLocations CreateDefault() => new(
        StoragePaths.AppUpdateStagingDirectory,
        StoragePaths.AppUpdateDownloadsDirectory,
        AppUpdatePackageStore.EnumeratePackageRoots().ToList(),
        StoragePaths.ComponentsDirectory,
        Path.GetTempPath());
}
