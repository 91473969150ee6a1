/*
 * Defines the records for a request file and a result file that are exchanged to open a VNC
 * session, and the folders under the machine-wide application data folder where those files go. A
 * request and its result are matched by the sanitized id in their file names. EnsureDirectories
 * creates both subfolders so that writers do not fail on a missing path.
 */
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed record KioskWatchdogVncOpenRequestFile(
    string RequestId,
    string CreatedAtUtc,
    string KioskDirectory,
    string ExecutablePath,
    string Arguments,
    string ControlPassword = "",
    string ViewOnlyPassword = "",
    string IpAccessControl = "");

public sealed record KioskWatchdogVncOpenResultFile(
    string RequestId,
    bool Success,
    bool Ready,
    string Status,
    string Message,
    int Port,
    string CompletedAtUtc);

public static partial class KioskWatchdogVncOpenBridge
{
    private const string BridgeDirectoryName = "kiosk-vnc-open";
    private const string RequestExtension = ".request.json";
    private const string ResultExtension = ".result.json";

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PcCafePlatform",
        BridgeDirectoryName);

    public static string RequestsDirectory => Path.Combine(DirectoryPath, "requests");

    public static string ResultsDirectory => Path.Combine(DirectoryPath, "results");

    public static string BuildRequestPath(string requestId) => Path.Combine(
        RequestsDirectory,
        SanitizeRequestId(requestId) + RequestExtension);

    public static string BuildResultPath(string requestId) => Path.Combine(
        ResultsDirectory,
        SanitizeRequestId(requestId) + ResultExtension);

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RequestsDirectory);
        Directory.CreateDirectory(ResultsDirectory);
    }

    /// <summary>
    /// The trimmed id is kept only if it is 8 to 80 ASCII letters, digits, underscores or hyphens,
    /// which keeps path separators and dots out of file names. Anything else, null included, is
    /// replaced by a new 32-hex-digit GUID. An invalid id therefore yields a different name on each
    /// call, so "abc/def123" gives unrelated request and result paths.
    /// </summary>
    public static string SanitizeRequestId(string requestId)
    {
        var value = (requestId ?? string.Empty).Trim();
        return RequestIdRegex().IsMatch(value) ? value : Guid.NewGuid().ToString("N");
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{8,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex RequestIdRegex();
}
