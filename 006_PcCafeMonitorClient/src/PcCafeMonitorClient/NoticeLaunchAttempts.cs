/*
 * Starts the notice viewer as a child process whose exit code can be awaited, defines the retry
 * schedule, and keeps a failure count tied to one notice version and boot identity in a small JSON
 * file. NoticeLauncher reads the count with Read, waits DelayAfter from the last failure, starts a
 * NoticeChildProcess, and on failure writes an incremented record with TryWrite. A record for
 * another version or another logon or boot reads back as zero failures.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PcCafeMonitorClient;

/// <summary>
/// Wraps a started notice process so that its exit code can be awaited.
/// </summary>
internal sealed class NoticeChildProcess : INoticeProcess, IDisposable
{
    private readonly Process _process;
    private NoticeChildProcess(Process process) => _process = process;

    /// <summary>
    /// Returns null rather than throwing when the executable cannot be started or Process.Start
    /// yields no process, so the caller can count it as a failed attempt.
    /// </summary>
    public static NoticeChildProcess? Start(string executable, IReadOnlyList<string> arguments,
        string? workingDirectory)
    {
        try
        {
            var info = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory
            };
            // Each argument goes into ArgumentList, which quotes it separately, so a path with
            // spaces stays one argument.
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            var process = Process.Start(info);
            return process is null ? null : new NoticeChildProcess(process);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // ExitCode is read only after the wait completes; a cancelled token throws from the wait
        // instead.
        return _process.ExitCode;
    }

    public void Dispose() => _process.Dispose();
}

internal sealed class NoticeRetryPolicy
{
    /// <summary>Waits after the first, second and third failure: 15s, 1m, 5m.</summary>
    public TimeSpan[] Delays { get; init; } =
    {
        TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5)
    };

    public int MaxAttempts { get; init; } = 4;

    /// <summary>Maximum wait for readiness after launching the notice process.</summary>
    public TimeSpan StartupWait { get; init; } = TimeSpan.FromMinutes(1);

    public TimeSpan StartupPollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Failures map to a delay by clamped index: 1 gives 15s, 3 gives 5m, and 4 or more stays at
    /// 5m. 0 clamps to the first delay, and an empty table gives no wait.
    /// </summary>
    public TimeSpan DelayAfter(int failures) =>
        Delays.Length == 0 ? TimeSpan.Zero : Delays[Math.Clamp(failures - 1, 0, Delays.Length - 1)];
}

internal sealed record NoticeAttempts(string Version, NoticeBootId Boot, int Failures, long LastFailureUtcTicks)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = false };

    private sealed class Dto
    {
        public string Version { get; set; } = string.Empty;
        public string BootSource { get; set; } = string.Empty;
        public long BootTicks { get; set; }
        public int Failures { get; set; }
        public long LastFailureUtcTicks { get; set; }
    }

    public static NoticeAttempts None(string version, NoticeBootId boot) => new(version, boot, 0, 0);

    public static NoticeAttempts Read(string path, string version, NoticeBootId boot)
    {
        try
        {
            string? text = NoticeStateFile.TryReadSmall(path);
            var dto = text is null ? null
                : System.Text.Json.JsonSerializer.Deserialize<Dto>(text, Json);
            // Stored failures count only for the same version and a boot identity within IsSameAs
            // tolerance; a missing, oversized, unreadable or malformed file falls back to None.
            if (dto is not null && dto.Failures > 0
                && string.Equals(dto.Version, version, StringComparison.Ordinal)
                && new NoticeBootId(dto.BootSource, dto.BootTicks).IsSameAs(boot))
                return new NoticeAttempts(version, boot, dto.Failures, dto.LastFailureUtcTicks);
        }
        catch (JsonException)
        {
        }
        return None(version, boot);
    }

    public bool TryWrite(string path)
    {
        var text = System.Text.Json.JsonSerializer.Serialize(new Dto
        {
            Version = Version,
            BootSource = Boot.Source,
            BootTicks = Boot.Ticks,
            Failures = Failures,
            LastFailureUtcTicks = LastFailureUtcTicks
        }, Json);
        return NoticeStateFile.TryWrite(path, text);
    }
}
