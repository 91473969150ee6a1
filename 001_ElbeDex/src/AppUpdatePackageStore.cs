namespace ElbeDex;

/// <summary>
/// Where app-update packages are kept: one folder per app holding manifest.json and the package
/// zip it names (what api/app-updates/{appId}/manifest and /package serve).
/// </summary>
public static class AppUpdatePackageStore
{
    public static IEnumerable<string> EnumeratePackageRoots()
    {
        yield return StoragePaths.AppUpdatesDirectory;
    }
}
