/*
 * Defines the request and result records that a tray client and a SYSTEM watchdog exchange to open
 * VNC, and computes where their files live under the machine-wide common application data folder.
 * A request and its result share a sanitized id, so BuildRequestPath and BuildResultPath give
 * matching names for any id that passes the pattern. EnsureDirectories creates both folders and is
 * harmless to call again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed record ClientWatchdogVncOpenRequestFile(
    string RequestId,
    string CreatedAtUtc,
    string ClientDirectory,
    string ExecutablePath,
    string Arguments,
    string ControlPassword = "",
    string ViewOnlyPassword = "",
    string IpAccessControl = "");

public sealed record ClientWatchdogVncOpenResultFile(
    string RequestId,
    bool Success,
    bool Ready,
    string Status,
    string Message,
    int Port,
    string CompletedAtUtc);

/// <summary>
/// 클라이언트 트레이가 SYSTEM 워치독에 VNC 열기를 요청할 때 쓰는 브리지 파일 위치입니다.
/// 고정 ProgramData 루트만 사용합니다.
/// </summary>
public static partial class ClientWatchdogVncOpenBridge
{
    private const string BridgeDirectoryName = "vnc-open";
    private const string RequestExtension = ".request.json";
    private const string ResultExtension = ".result.json";

    public static string DirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PcCafePlatform",
            BridgeDirectoryName);

    public static string RequestsDirectory => Path.Combine(DirectoryPath, "requests");
    public static string ResultsDirectory => Path.Combine(DirectoryPath, "results");

    public static string BuildRequestPath(string requestId)
    {
        return Path.Combine(RequestsDirectory, SanitizeRequestId(requestId) + RequestExtension);
    }

    public static string BuildResultPath(string requestId)
    {
        return Path.Combine(ResultsDirectory, SanitizeRequestId(requestId) + ResultExtension);
    }

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RequestsDirectory);
        Directory.CreateDirectory(ResultsDirectory);
    }

    /// <summary>
    /// An id that is not 8 to 80 letters, digits, underscores or hyphens is replaced by a new
    /// random GUID on every call. For example, "abc" produces different names in BuildRequestPath
    /// and BuildResultPath, so those two paths no longer pair up.
    /// </summary>
    public static string SanitizeRequestId(string requestId)
    {
        var value = (requestId ?? string.Empty).Trim();
        return RequestIdRegex().IsMatch(value) ? value : Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Dots and path separators are excluded, so an id can never point outside its folder.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex RequestIdRegex();
}
