using System.Text;
using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>
/// Starts the notice viewer once per notice version and logon: skips a notice already shown
/// (the viewer's marker) or switched off, and after a failed start retries on the policy's
/// delays, counting failures across restarts of the client.
/// </summary>
internal sealed class NoticeLauncher
{
    private readonly NoticeLauncherEnvironment _env;

    public NoticeLauncher(NoticeLauncherEnvironment environment) => _env = environment;

    /// <summary>True when the notice was shown (now or before) or there is none to show.</summary>
    public async Task<bool> RunAsync(CancellationToken cancellationToken)
    {
        var directory = _env.ResolveNoticeDirectory?.Invoke() ?? _env.NoticeDirectory;
        var version = ShowableVersion(directory);
        if (version is null) return true;

        var boot = _env.BootId();
        if (Shown(version, boot)) return true;

        var policy = _env.Policy;
        var attempts = NoticeAttempts.Read(_env.AttemptsPath, version, boot);
        while (attempts.Failures < policy.MaxAttempts)
        {
            if (_env.ExitRequested?.Invoke() == true) return false;
            if (attempts.Failures > 0)
            {
                // The wait counts from the recorded failure, so a restarted client does not retry early.
                var due = new DateTime(attempts.LastFailureUtcTicks, DateTimeKind.Utc) + policy.DelayAfter(attempts.Failures);
                var wait = due - _env.UtcNow();
                if (wait > TimeSpan.Zero) await _env.Delay(wait, cancellationToken).ConfigureAwait(false);
                if (_env.ExitRequested?.Invoke() == true) return false;
            }

            // A viewer already up (another trigger) is left alone.
            if (_env.IsNoticeRunning()) return true;
            if (await StartOnceAsync(version, boot, cancellationToken).ConfigureAwait(false))
            {
                NoticeStateFile.TryDelete(_env.AttemptsPath);
                return true;
            }

            attempts = attempts with { Failures = attempts.Failures + 1, LastFailureUtcTicks = _env.UtcNow().Ticks };
            attempts.TryWrite(_env.AttemptsPath);
            ClientLog.Write($"이미지 공지: 시작 실패 {attempts.Failures}/{policy.MaxAttempts}회");
        }
        return false;
    }

    /// <summary>
    /// Starts the viewer and waits, polling, until it records the notice as shown or exits;
    /// exit code 0 without a marker is a notice the viewer chose not to show.
    /// </summary>
    private async Task<bool> StartOnceAsync(string version, NoticeBootId boot, CancellationToken cancellationToken)
    {
        var process = _env.StartNoticeProcess();
        if (process is null) return false;
        try
        {
            using var stopWaiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var exit = process.WaitForExitAsync(stopWaiting.Token);
            var deadline = _env.UtcNow() + _env.Policy.StartupWait;
            while (!exit.IsCompleted && !Shown(version, boot) && _env.UtcNow() < deadline)
                await _env.Delay(_env.Policy.StartupPollInterval, cancellationToken).ConfigureAwait(false);
            if (Shown(version, boot)) return true;
            if (!exit.IsCompleted) return false;
            return await exit.ConfigureAwait(false) == 0;
        }
        finally
        {
            (process as IDisposable)?.Dispose();
        }
    }

    private bool Shown(string version, NoticeBootId boot) =>
        new NoticeShownRecorder(_env.MarkerPath, version, () => boot, _ => { }).WasShown;

    /// <summary>The manifest's version when it is there, valid and switched on; otherwise null.</summary>
    private static string? ShowableVersion(string directory)
    {
        try
        {
            var path = Path.Combine(directory, NoticeNames.ManifestFileName);
            if (!File.Exists(path) || new FileInfo(path).Length > ImageNoticeLimits.MaxManifestBytes) return null;
            return ImageNoticeManifest.TryParse(File.ReadAllText(path, Encoding.UTF8), out var manifest, out _)
                   && manifest!.IsShowable ? manifest.Version : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
