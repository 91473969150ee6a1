using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace PcCafeMonitorAgent;

/// <summary>
/// Append-only command log: each entry gets an id, a sequence number and its time, and is written
/// by one background writer as a JSON line to <c>yyyy-MM-dd.jsonl</c> in the journal folder. Files
/// older than 90 days are removed when a new day starts.
/// </summary>
internal sealed class CommandJournal : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private readonly string _directory;
    private readonly Action<string> _log;
    private readonly Channel<CommandLogEntry> _queue = Channel.CreateBounded<CommandLogEntry>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Task _writer;
    private long _seq;
    private bool _failed;

    public CommandJournal(string directory, Action<string> log)
    {
        _directory = directory;
        _log = log;
        Directory.CreateDirectory(directory);
        // Numbering continues after the last line of the newest file, so sequence numbers never
        // repeat across restarts.
        var last = Directory.EnumerateFiles(directory, "????-??-??.jsonl").Order(StringComparer.Ordinal).LastOrDefault();
        try
        {
            var line = last is null ? null : File.ReadLines(last).LastOrDefault(l => l.Length > 0);
            if (line is not null) _seq = JsonSerializer.Deserialize<CommandLogEntry>(line, Json)?.Seq ?? 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        _writer = Task.Run(WriteLoopAsync);
    }

    public CommandLogEntry Record(CommandLogEntry entry)
    {
        var stored = entry with
        {
            Id = entry.Id.Length > 0 ? entry.Id : Guid.NewGuid().ToString("N"),
            Seq = Interlocked.Increment(ref _seq),
            At = entry.At == default ? DateTime.UtcNow : entry.At.ToUniversalTime()
        };
        _queue.Writer.TryWrite(stored);
        return stored;
    }

    private async Task WriteLoopAsync()
    {
        var day = string.Empty;
        await foreach (var entry in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                var today = entry.At.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (today != day)
                {
                    day = today;
                    var cutoff = entry.At.AddDays(-90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    foreach (var old in Directory.EnumerateFiles(_directory, "????-??-??.jsonl"))
                        if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(old), cutoff) < 0) File.Delete(old);
                }
                await File.AppendAllTextAsync(Path.Combine(_directory, today + ".jsonl"),
                    JsonSerializer.Serialize(entry, Json) + "\n").ConfigureAwait(false);
                _failed = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the first failure of a run of failures is logged.
                if (!_failed) _log("명령 기록을 쓰지 못했습니다: " + ex.Message);
                _failed = true;
            }
        }
    }

    /// <summary>Entries already queued are written before this completes.</summary>
    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _writer.ConfigureAwait(false);
    }
}
