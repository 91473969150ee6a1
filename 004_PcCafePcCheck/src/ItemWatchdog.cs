/*
 * Supervises one task. WatchAsync polls it, by default each second, and cancels it through
 * itemCancel when the time since construction exceeds limit or the time since the last Touch
 * reaches silenceLimit; it then allows a grace period and returns Overrun or Silent. If the run
 * token is cancelled, it waits one grace period and returns Finished or Stranded.
 */
namespace PcCafePcCheck;

internal sealed class ItemWatchdog(TimeSpan limit, TimeSpan silenceLimit)
{
    internal enum Verdict
    {
        Finished,
        Silent,
        Overrun,
        Stranded
    }

    /// <summary>
    /// Stored as a raw Stopwatch timestamp so Touch and Silence can exchange it atomically across
    /// threads.
    /// </summary>
    private long _lastProgress = System.Diagnostics.Stopwatch.GetTimestamp();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    internal TimeSpan Silence =>
        System.Diagnostics.Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgress));

    internal void Touch() =>
        Interlocked.Exchange(ref _lastProgress, System.Diagnostics.Stopwatch.GetTimestamp());

    internal async Task<Verdict> WatchAsync(
        Task item,
        CancellationTokenSource itemCancel,
        CancellationToken run,
        TimeSpan? poll = null,
        TimeSpan? grace = null)
    {
        var wait = grace ?? TimeSpan.FromSeconds(5);
        while (!item.IsCompleted)
        {
            if (run.IsCancellationRequested)
            {
                await Task.WhenAny(item, Task.Delay(wait)).ConfigureAwait(true);
                if (item.IsCompleted)
                {
                    return Verdict.Finished;
                }

                Observe(item);
                return Verdict.Stranded;
            }

            await Task.WhenAny(item, Task.Delay(poll ?? TimeSpan.FromSeconds(1))).ConfigureAwait(true);
            if (item.IsCompleted)
            {
                break;
            }

            // A run cancellation seen after a poll loops back to the grace handling at the top
            // instead of counting as a timeout.
            if (run.IsCancellationRequested)
            {
                continue;
            }

            var overrun = _clock.Elapsed > limit;
            if (Silence < silenceLimit && !overrun)
            {
                continue;
            }

            itemCancel.Cancel();
            await Task.WhenAny(item, Task.Delay(wait)).ConfigureAwait(true);
            if (!item.IsCompleted)
            {
                Observe(item);
            }

            return overrun ? Verdict.Overrun : Verdict.Silent;
        }

        return Verdict.Finished;
    }

    /// <summary>
    /// A task left running gets a continuation that reads its exception, so a later fault is
    /// observed instead of surfacing as an unobserved task exception.
    /// </summary>
    private static void Observe(Task item) =>
        item.ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
}
