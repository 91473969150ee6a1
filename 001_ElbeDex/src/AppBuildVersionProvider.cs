/*
 * Supplies the version string shown for the running program, computed once and cached for the
 * process lifetime. The lookup tries a local update manifest beside the executable, then the
 * process file's product or file version, then the entry assembly version, and finally settles on
 * 1.0.0.0. A read or parse failure in any source just moves on to the next one.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace ElbeDex;

public static class AppBuildVersionProvider
{
    /// <summary>
    /// Lazy delays the file and reflection lookups until the first read. In its default thread-safe
    /// mode it runs LoadCurrentVersion only once, even under concurrent access.
    /// </summary>
    private static readonly Lazy<string> CurrentVersionValue = new(LoadCurrentVersion);
    /// <summary>
    /// Web defaults make property matching case-insensitive, so a camelCase version key in the
    /// manifest binds to Version.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string DefaultVersion = "1.0.0.0";

    public static string CurrentVersion => CurrentVersionValue.Value;

    public static string FormatShortVersion()
        => $"v{CurrentVersion}";

    /// <summary>
    /// A blank or null name falls back to PC Cafe, so when every source is empty the title reads PC
    /// Cafe v1.0.0.0.
    /// </summary>
    public static string FormatTitle(string programName)
        => $"{(string.IsNullOrWhiteSpace(programName) ? "PC Cafe" : programName.Trim())} {FormatShortVersion()}";

    private static string LoadCurrentVersion()
    {
        var localManifestVersion = TryLoadLocalManifestVersion();
        if (IsDisplayVersion(localManifestVersion))
            return localManifestVersion;

        var assemblyFileVersion = TryLoadEntryFileVersion();
        if (IsDisplayVersion(assemblyFileVersion))
            return assemblyFileVersion;

        var normalizedInformationalVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
        return IsDisplayVersion(normalizedInformationalVersion)
            ? normalizedInformationalVersion
            : DefaultVersion;
    }

    private static string TryLoadLocalManifestVersion()
    {
        try
        {
            var manifestPath = Path.Combine(AppContext.BaseDirectory, "app-update.local.json");
            if (!File.Exists(manifestPath))
                return string.Empty;

            // Any exception, such as malformed JSON or an unreadable file, turns into an empty
            // string so the next source is tried.
            var manifest = JsonSerializer.Deserialize<AppUpdateManifestSnapshot>(File.ReadAllText(manifestPath), JsonOptions);
            return manifest?.Version?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string TryLoadEntryFileVersion()
    {
        try
        {
            // The process path is preferred, and the entry assembly location is used when it is
            // unavailable. ProductVersion wins over FileVersion when both are set.
            var assemblyPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(assemblyPath))
                assemblyPath = Assembly.GetEntryAssembly()?.Location;

            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
                return string.Empty;

            var versionInfo = FileVersionInfo.GetVersionInfo(assemblyPath);
            return FirstNonEmpty(versionInfo.ProductVersion, versionInfo.FileVersion);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Any non-blank string counts as displayable; no format check is made.
    /// </summary>
    private static bool IsDisplayVersion(string value)
        => !string.IsNullOrWhiteSpace(value);
}
