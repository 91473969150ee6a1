/*
 * Queues log lines in memory and writes them to a daily file on a background task, so callers
 * never wait on disk I/O. Write flattens, trims and timestamps a line, then posts it to a bounded
 * channel. WriteLoopAsync drains that channel in batches, rotates large files, appends, and runs
 * an hourly cleanup of old logs. The target directory is picked lazily on the first write.
 * Complete closes the channel and gives the writer a short time to flush.
 */
using System.Globalization;
using System.Text;
using System.Threading.Channels;

namespace PcCafeMonitorClient;

internal static class ClientLog
{
    /// <summary>
    /// With 256 lines waiting, the next write evicts the earliest one instead of blocking, so
    /// TryWrite in Write still succeeds.
    /// </summary>
    private static readonly Channel<string> Pending = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropOldest
    });
    /// <summary>
    /// Starts when the class is first touched and lives until the channel is completed.
    /// </summary>
    private static readonly Task Writer = Task.Run(WriteLoopAsync);
    private static string? _directory;
    private static DateTime _nextCleanupAtUtc;

    private static string Directory
    {
        get
        {
            if (_directory is not null) return _directory;
            foreach (var candidate in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafeMonitorClient", "logs")
            })
            {
                try
                {
                    // 쓰기 가능한 첫 위치를 사용한다.
                    System.IO.Directory.CreateDirectory(candidate);
                    var probe = Path.Combine(candidate, ".write-test");
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);
                    return _directory = candidate;
                }
                catch { }
            }
            // Used only when neither candidate accepts the probe file.
            return _directory = Path.GetTempPath();
        }
    }

    public static void Write(string message)
    {
        // Line breaks become spaces so each entry stays on one line of the file.
        var text = (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        if (text.Length > 2000) text = text[..2000];
        Pending.Writer.TryWrite(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine);
    }

    internal static void Complete()
    {
        Pending.Writer.TryComplete();
        // Waits at most 500 ms, so lines still queued after that may not reach the file.
        try { Writer.Wait(TimeSpan.FromMilliseconds(500)); } catch { }
    }

    private static async Task WriteLoopAsync()
    {
        while (await Pending.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            var batch = new StringBuilder();
            // With 40 lines queued, the first pass writes 32 and the loop wakes again for the
            // other 8.
            for (var i = 0; i < 32 && Pending.Reader.TryRead(out var line); i++) batch.Append(line);
            try
            {
                var path = Path.Combine(Directory, "client-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                // Past 4 MB, client-yyyyMMdd.log is renamed to client-yyyyMMdd.previous.log,
                // replacing any earlier one, and a fresh file starts; that name also matches
                // Cleanup's pattern.
                if (File.Exists(path) && new FileInfo(path).Length >= 4 * 1024 * 1024) File.Move(path, Path.ChangeExtension(path, ".previous.log"), true);
                File.AppendAllText(path, batch.ToString());
                Cleanup();
            }
            catch { }
        }
    }

    private static void Cleanup()
    {
        // Limits the directory scan to once an hour, however often batches are written.
        if (DateTime.UtcNow < _nextCleanupAtUtc) return;
        _nextCleanupAtUtc = DateTime.UtcNow.AddHours(1);
        try
        {
            var cutoff = DateTime.Now.AddDays(-14);
            foreach (var path in System.IO.Directory.GetFiles(Directory, "client-*.log"))
                if (File.GetLastWriteTime(path) < cutoff) File.Delete(path);
        }
        catch { }
    }
}
