using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class NetworkScanHistory
{
    /// <summary>
    /// Appends the scans recorded since the last flush to the day file of their start (UTC),
    /// one JSON line each; a day that cannot be written stays queued for the next flush.
    /// </summary>
    private void Flush()
    {
        lock (_diskGate)
        {
            List<StoredScan> batch;
            lock (_gate)
            {
                batch = _pending.ToList();
                _pending.Clear();
            }
            foreach (var day in batch.GroupBy(scan => scan.At.Date).ToList())
            {
                try
                {
                    Directory.CreateDirectory(_directory);
                    File.AppendAllLines(Path.Combine(_directory, day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl"),
                        day.Select(scan => JsonSerializer.Serialize(scan, Json)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    lock (_gate)
                    {
                        _healthy = false;
                        _pending.AddRange(day);
                        if (_pending.Count > MaxScans) _pending.RemoveRange(0, _pending.Count - MaxScans);
                    }
                }
            }
            PruneDiskFiles();
        }
    }
}
