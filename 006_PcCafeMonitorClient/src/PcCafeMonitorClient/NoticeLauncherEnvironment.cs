/*
 * Supplies NoticeLauncher with its paths, clock, delay, process start and exit checks as
 * replaceable delegates; unset optional ones default to the system clock, Task.Delay, never
 * exiting and the default retry policy.
 */
namespace PcCafeMonitorClient;

/// <summary>Inputs for launching the notice process.</summary>
internal sealed class NoticeLauncherEnvironment
{
    public required string NoticeDirectory { get; init; }
    /// <summary>Optional resolver for the notice directory.</summary>
    public Func<string>? ResolveNoticeDirectory { get; init; }
    /// <summary>
    /// A null path makes state reads return nothing and writes return false.
    /// </summary>
    public string? MarkerPath { get; init; }
    public string? AttemptsPath { get; init; }
    public required Func<NoticeBootId> BootId { get; init; }
    public required Func<bool> IsNoticeRunning { get; init; }
    public required Func<INoticeProcess?> StartNoticeProcess { get; init; }
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        (delay, token) => Task.Delay(delay, token);
    public Func<bool>? ExitRequested { get; init; } = () => false;
    public NoticeRetryPolicy Policy { get; init; } = new();
}
