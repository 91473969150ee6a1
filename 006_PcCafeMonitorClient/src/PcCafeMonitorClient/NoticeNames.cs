namespace PcCafeMonitorClient;

/// <summary>
/// Where the notice's files are expected to live and how the copies find one
/// another. Kept in one place so the starter and the viewer cannot drift apart.
/// </summary>
internal static class NoticeNames
{
    /// <summary>Directory the package is installed under, next to the monitor client.</summary>
    public const string FolderName = "PcCafeNotice";

    /// <summary>
    /// The loader opens only this name inside the notice folder.
    /// </summary>
    public const string ManifestFileName = "notice.json";

    /// <summary>
    /// Named mutex that keeps a second trigger from starting a second viewer.
    /// Session-local is enough: the viewer belongs to one interactive session.
    /// </summary>
    public static string MutexName(string userName) => @"Local\PcCafeMonitorClient-Notice-" + userName;

    /// <summary>The notice folder beside the client's own folder.</summary>
    public static string DefaultDirectory(string baseDirectory) =>
        Path.GetFullPath(Path.Combine(baseDirectory, "..", FolderName));

    /// <summary>
    /// The default folder when it holds a manifest; otherwise the first drive whose
    /// <c>Util</c> folder holds one; otherwise the default folder.
    /// </summary>
    public static string FindStartupDirectory(string baseDirectory, IEnumerable<string>? driveRoots = null)
    {
        // The default folder wins whenever it holds a manifest; drives are searched only when it
        // does not.
        var defaultDirectory = DefaultDirectory(baseDirectory);
        if (File.Exists(Path.Combine(defaultDirectory, ManifestFileName)))
            return defaultDirectory;

        // The roots can be supplied so the search can be run against chosen roots; otherwise every
        // drive is tried in the order the system reports them.
        var roots = driveRoots ?? DriveInfo.GetDrives().Select(drive => drive.RootDirectory.FullName);
        foreach (var root in roots)
        {
            var candidate = Path.Combine(root, "Util", FolderName);
            if (File.Exists(Path.Combine(candidate, ManifestFileName)))
                return candidate;
        }
        // When no manifest is found anywhere, the default folder is returned, and loading then
        // reports the missing manifest there.
        return defaultDirectory;
    }

    /// <summary>
    /// Resolves a directory against the process's base directory.
    /// </summary>
    public static string ResolveDirectory(string? overrideDirectory, string baseDirectory) =>
        string.IsNullOrWhiteSpace(overrideDirectory)
            ? DefaultDirectory(baseDirectory)
            : Path.GetFullPath(overrideDirectory);

    /// <summary>Where the record of a shown notice is kept, or <c>null</c> without a local app data folder.</summary>
    public static string? MarkerPath()
    {
        // GetFolderPath returns an empty string when the folder is unavailable, and that case
        // gives null.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(localAppData)
            ? null
            : Path.Combine(localAppData, "PcCafeMonitorClient", "notice-shown.json");
    }

    /// <summary>Where start attempts are counted, beside the marker.</summary>
    public static string? AttemptsPath()
    {
        // The attempts file shares the marker's folder, and there is none when there is no marker.
        var marker = MarkerPath();
        return marker is null
            ? null
            : Path.Combine(Path.GetDirectoryName(marker)!, "notice-attempts.json");
    }
}
