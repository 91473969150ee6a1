namespace ElbeDex;

public sealed partial class BatteryHistory
{
    /// <summary>
    /// Appends the queued points to their UTC day files (yyyy-MM-dd.jsonl), rewrites latest.json
    /// when a seat changed since the last save, and once an hour drops day files and points older
    /// than 30 days. A failed write puts the rows back in the queue for the next round and marks
    /// the history "write-failed" (logged once).
    /// </summary>
    void Flush()
    {
        lock (diskGate)
        {
            Entry[] batch;
            Latest[]? seats = null;
            long saving;
            lock (gate)
            {
                batch = pending.ToArray();
                pending.Clear();
                saving = revision;
                if (revision != savedRevision) seats = latest.Values.ToArray();
            }
            try
            {
                Directory.CreateDirectory(directory);
                foreach (var day in batch.GroupBy(e => e.AtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                    File.AppendAllLines(Path.Combine(directory, day.Key + ".jsonl"), day.Select(e => JsonSerializer.Serialize(e, Json)));
                if (seats is not null)
                {
                    var path = Path.Combine(directory, "latest.json");
                    File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(seats, Json));
                    File.Move(path + ".tmp", path, true);
                    lock (gate) savedRevision = saving;
                }
                var now = DateTime.UtcNow;
                if (now - pruned < TimeSpan.FromHours(1)) return;
                var cutoff = now.AddDays(-30);
                foreach (var file in Directory.EnumerateFiles(directory, "????-??-??.jsonl"))
                    if (Day(file, out var day) && day < cutoff.Date) File.Delete(file);
                lock (gate)
                    foreach (var list in points.Values) pointCount -= list.RemoveAll(p => p.AtUtc < cutoff);
                pruned = now;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lock (gate)
                {
                    pending.InsertRange(0, batch);
                    if (writeHealthy) Log("battery-history write failed: " + exception.Message);
                    writeHealthy = false;
                }
            }
        }
    }
}
