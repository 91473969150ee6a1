using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace ElbeDex;

public sealed record VncViewerStartResult(
    bool Success,
    string Host,
    int Port,
    string ViewerPath,
    string Message)
{
    /// <summary>
    /// Set only when TryStartViewer starts a process that is still running after its wait, taken
    /// from that process's Id.
    /// </summary>
    public int? ProcessId { get; init; }
}

public static class VncViewerController
{
    /// <summary>
    /// ResolvePort falls back to this when neither the argument nor the port environment variable
    /// holds a value in 1..65535.
    /// </summary>
    public const int DefaultPort = 12088;
    public const string ViewerPathEnvironmentVariable = "PCCAFE_VNC_VIEWER_PATH";
    public const string PortEnvironmentVariable = "PCCAFE_VNC_PORT";

    /// <summary>
    /// A null preferences object is replaced by a default one before NormalizeStableWindowStart
    /// runs. A mode of "view", in any letter case, turns VncViewOnly on, but an existing true value
    /// is never cleared.
    /// </summary>
    public static CrmRemotePreferences ResolveMonitorPreferences(CrmRemotePreferences preferences, string mode)
    {
        var normalized = (preferences ?? new CrmRemotePreferences()).NormalizeStableWindowStart();
        return normalized with
        {
            VncViewOnly = normalized.VncViewOnly ||
                          string.Equals(mode, "view", StringComparison.OrdinalIgnoreCase)
        };
    }

    public static VncViewerStartResult TryStartCrmSession(
        string host,
        int port,
        string password,
        CrmRemotePreferences preferences)
    {
        preferences.Validate();
        // Only a candidate whose file name is tvnviewer.exe qualifies, so an override path to any
        // other viewer is skipped here. CrmArguments emits switches in the same -name=value form
        // that BuildViewerArguments uses for that file name.
        var viewerPath = EnumerateViewerCandidates()
            .FirstOrDefault(path => File.Exists(path) &&
                Path.GetFileName(path).Equals("tvnviewer.exe", StringComparison.OrdinalIgnoreCase));
        if (viewerPath is not null)
        {
            // The port is normalized only on this path. The failure result below reports the
            // caller's port unchanged.
            return TryStartViewer(viewerPath, host, ResolvePort(port), password, preferences);
        }

        return new VncViewerStartResult(
            false,
            host,
            port,
            "",
            "원격 설정을 적용하려면 최신 원격 연동 프로그램의 TightVNC 뷰어가 필요합니다.");
    }

    /// <summary>
    /// WindowMode must equal "fullscreen" exactly, with case-sensitive comparison, to give
    /// -fullscreen=yes. Any other value gives -fullscreen=no.
    /// </summary>
    internal static IReadOnlyList<string> CrmArguments(CrmRemotePreferences preferences)
    {
        preferences.Validate();
        return
        [
            $"-fullscreen={(preferences.WindowMode == "fullscreen" ? "yes" : "no")}",
            $"-scale={preferences.VncScale}",
            $"-viewonly={(preferences.VncViewOnly ? "yes" : "no")}",
            $"-useclipboard={(preferences.Clipboard ? "yes" : "no")}",
            $"-showcontrols={(preferences.VncToolbar ? "yes" : "no")}"
        ];
    }

    public static VncViewerStartResult TryStartRemoteSession(string? host, int? port = null, string? password = null)
    {
        // A null or whitespace-only host fails early, and the result still carries the resolved
        // port.
        var normalizedHost = (host ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedHost))
        {
            return new VncViewerStartResult(false, string.Empty, ResolvePort(port), string.Empty, "VNC로 연결할 좌석 IP를 확인할 수 없습니다.");
        }

        var normalizedPort = ResolvePort(port);
        // With a non-blank password, only viewers that accept a password on the command line
        // qualify. Without one, the first existing candidate is used.
        if (TryFindViewer(needsPassword: !string.IsNullOrWhiteSpace(password), out var viewerPath))
        {
            return TryStartViewer(viewerPath, normalizedHost, normalizedPort, password);
        }

        // Reached with a non-blank password only when no password-capable viewer exists. An
        // existing viewer is then reported as a failure and is not launched without the password.
        if (!string.IsNullOrWhiteSpace(password) && TryFindViewer(out var discoveredViewerPath))
        {
            return new VncViewerStartResult(
                false,
                normalizedHost,
                normalizedPort,
                discoveredViewerPath,
                "설치된 VNC Viewer가 자동 비밀번호 연결을 지원하지 않습니다. 카운터 패키지의 VNC\\Client\\tvnviewer.exe 포함 여부를 확인해 주세요.");
        }

        // Success here only means Process.Start accepted the URI without throwing. It says nothing
        // about whether a connection was made.
        if (TryStartRegisteredUri(normalizedHost, normalizedPort, out var uriMessage))
        {
            return new VncViewerStartResult(true, normalizedHost, normalizedPort, "vnc://", uriMessage);
        }

        return new VncViewerStartResult(
            false,
            normalizedHost,
            normalizedPort,
            string.Empty,
            "VNC Viewer를 찾을 수 없습니다.\n\nRealVNC, TightVNC, TigerVNC, UltraVNC 중 하나를 설치하거나 카운터 실행 폴더의 VNC\\Client 아래에 vncviewer.exe/tvnviewer.exe를 배치해 주세요.\n\n직접 경로를 지정하려면 PCCAFE_VNC_VIEWER_PATH 환경 변수에 Viewer exe 경로를 넣으면 됩니다.");
    }

    /// <summary>
    /// The host counts as reachable only if a TCP connect completes before the timeout. The timeout
    /// is clamped to 200..5000 ms, so 100 becomes 200. Cancellation, DNS errors and refused
    /// connections all end in the catch and return false.
    /// </summary>
    public static bool CanReachRemoteSession(string? host, int? port = null, int timeoutMilliseconds = 900)
    {
        var normalizedHost = (host ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedHost))
        {
            return false;
        }

        try
        {
            using var client = new TcpClient();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Clamp(timeoutMilliseconds, 200, 5000)));
            // Blocks the calling thread on the async connect until it completes or the token
            // cancels it.
            client.ConnectAsync(normalizedHost, ResolvePort(port), cancellation.Token).GetAwaiter().GetResult();
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Precedence is the argument if it is in 1..65535, then the trimmed port environment variable
    /// parsed with invariant culture, then DefaultPort. For example, port 0 with the variable set
    /// to " 5900 " gives 5900, and port 70000 with the variable unset gives 12088.
    /// </summary>
    public static int ResolvePort(int? port = null)
    {
        if (IsValidPort(port))
        {
            return port!.Value;
        }

        return int.TryParse(
                (Environment.GetEnvironmentVariable(PortEnvironmentVariable) ?? string.Empty).Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var envPort) && IsValidPort(envPort)
            ? envPort
            : DefaultPort;
    }

    /// <summary>
    /// Ignores password support and returns the first candidate that exists on disk.
    /// </summary>
    public static bool TryFindViewer(out string viewerPath)
    {
        return TryFindViewer(needsPassword: false, out viewerPath);
    }

    private static bool TryFindViewer(bool needsPassword, out string viewerPath)
    {
        // Candidates are produced lazily in EnumerateViewerCandidates order. The override
        // therefore wins over bundled copies, and bundled copies win over Program Files installs.
        foreach (var candidate in EnumerateViewerCandidates())
        {
            if (File.Exists(candidate) && (!needsPassword || SupportsCommandLinePassword(candidate)))
            {
                viewerPath = candidate;
                return true;
            }
        }

        viewerPath = string.Empty;
        return false;
    }

    private static VncViewerStartResult TryStartViewer(
        string viewerPath,
        string host,
        int port,
        string? password,
        CrmRemotePreferences? preferences = null)
    {
        try
        {
            // The viewer's own folder becomes the working directory. AppContext.BaseDirectory is
            // used only if GetDirectoryName returns null.
            var startInfo = new ProcessStartInfo(viewerPath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(viewerPath) ?? AppContext.BaseDirectory
            };
            // When preferences are given, the base -viewonly=no is dropped so that the -viewonly
            // switch from CrmArguments is the only one passed.
            foreach (var argument in BuildViewerArguments(viewerPath, host, port, password)
                         .Where(argument => preferences is null ||
                             !argument.StartsWith("-viewonly=", StringComparison.Ordinal)))
            {
                startInfo.ArgumentList.Add(argument);
            }
            if (preferences is not null)
            {
                foreach (var argument in CrmArguments(preferences))
                {
                    startInfo.ArgumentList.Add(argument);
                }
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return new VncViewerStartResult(false, host, port, viewerPath, "VNC Viewer 프로세스를 시작하지 못했습니다.");
            }

            // A viewer that exits within 750 ms counts as failed, and its exit code goes into the
            // message. One still running after that counts as started.
            if (process.WaitForExit(750))
            {
                return new VncViewerStartResult(
                    false,
                    host,
                    port,
                    viewerPath,
                    "VNC Viewer가 연결창을 열기 전에 종료되었습니다. 종료 코드: " + process.ExitCode.ToString(CultureInfo.InvariantCulture));
            }

            return new VncViewerStartResult(true, host, port, viewerPath, "VNC Viewer를 실행했습니다.")
            {
                ProcessId = process.Id
            };
        }
        catch (Exception ex)
        {
            return new VncViewerStartResult(false, host, port, viewerPath, "VNC Viewer를 실행하지 못했습니다.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Chooses a command-line form by file name tvnviewer.exe, otherwise by the lowercased full
    /// path containing "ultravnc" or "realvnc". For host seat1 and port 12088, the ultravnc branch
    /// gives "-connect seat1::12088", the realvnc branch gives "seat1:12088", and the fallback
    /// gives "seat1::12088".
    /// </summary>
    private static IReadOnlyList<string> BuildViewerArguments(string viewerPath, string host, int port, string? password)
    {
        var fileName = Path.GetFileName(viewerPath);
        var parentPath = viewerPath.ToLowerInvariant();
        // The password is trimmed, so surrounding whitespace is never sent. A whitespace-only
        // password adds no password arguments.
        var normalizedPassword = (password ?? string.Empty).Trim();
        if (fileName.Equals("tvnviewer.exe", StringComparison.OrdinalIgnoreCase))
        {
            var arguments = new List<string>
            {
                "-host=" + host,
                "-port=" + port.ToString(CultureInfo.InvariantCulture),
                "-viewonly=no"
            };
            if (!string.IsNullOrWhiteSpace(normalizedPassword))
            {
                arguments.Add("-password=" + normalizedPassword);
            }
            return arguments;
        }

        if (parentPath.Contains("ultravnc", StringComparison.OrdinalIgnoreCase))
        {
            var arguments = new List<string>
            {
                "-connect",
                host + "::" + port.ToString(CultureInfo.InvariantCulture)
            };
            if (!string.IsNullOrWhiteSpace(normalizedPassword))
            {
                arguments.Add("-password");
                arguments.Add(normalizedPassword);
            }
            return arguments;
        }

        if (parentPath.Contains("realvnc", StringComparison.OrdinalIgnoreCase))
        {
            return [host + ":" + port.ToString(CultureInfo.InvariantCulture)];
        }

        return [host + "::" + port.ToString(CultureInfo.InvariantCulture)];
    }

    /// <summary>
    /// Must match the cases in BuildViewerArguments that append a password, namely the
    /// tvnviewer.exe file name or a path containing "ultravnc".
    /// </summary>
    private static bool SupportsCommandLinePassword(string viewerPath)
    {
        var fileName = Path.GetFileName(viewerPath);
        return fileName.Equals("tvnviewer.exe", StringComparison.OrdinalIgnoreCase) ||
               viewerPath.Contains("ultravnc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryStartRegisteredUri(string host, int port, out string message)
    {
        var uri = "vnc://" + host + ":" + port.ToString(CultureInfo.InvariantCulture);
        try
        {
            Process.Start(new ProcessStartInfo(uri)
            {
                UseShellExecute = true
            });
            message = "등록된 VNC 프로토콜로 연결을 요청했습니다.";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    private static IEnumerable<string> EnumerateViewerCandidates()
    {
        // The override is yielded even if no such file exists. Callers check File.Exists, so a
        // missing override simply falls through to later candidates.
        var overridePath = Environment.GetEnvironmentVariable(ViewerPathEnvironmentVariable) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            yield return overridePath.Trim().Trim('"');
        }

        foreach (var relativePath in new[]
        {
            Path.Combine("VNC", "Client", "vncviewer.exe"),
            Path.Combine("VNC", "Client", "tvnviewer.exe"),
            Path.Combine("VNC", "vncviewer.exe"),
            Path.Combine("VNC", "tvnviewer.exe")
        })
        {
            yield return Path.Combine(AppContext.BaseDirectory, relativePath);
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programW6432 = Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty;
        var programFilesEnv = Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty;
        var programFilesX86Env = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? string.Empty;

        // Special-folder paths and the raw environment variables often name the same folder. Blank
        // roots are dropped, and the case-insensitive Distinct keeps the same root from being
        // probed twice.
        foreach (var root in new[] { programFiles, programFilesX86, programW6432, programFilesEnv, programFilesX86Env }
                     .Where(root => !string.IsNullOrWhiteSpace(root))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(root, "TightVNC", "tvnviewer.exe");
            yield return Path.Combine(root, "uvnc bvba", "UltraVNC", "vncviewer.exe");
            yield return Path.Combine(root, "UltraVNC", "vncviewer.exe");
            yield return Path.Combine(root, "TigerVNC", "vncviewer.exe");
            yield return Path.Combine(root, "RealVNC", "VNC Viewer", "vncviewer.exe");
        }
    }

    private static bool IsValidPort(int? port)
    {
        return port is >= 1 and <= 65535;
    }
}
