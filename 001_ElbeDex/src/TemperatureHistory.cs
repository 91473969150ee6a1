/*
 * Keeps seat temperature samples in memory and in dated JSON-lines files, and summarises them per
 * seat. The constructor reloads the files and skips bad seats and samples older than the cutoff.
 * Record checks a sample, limits each seat to one sample a minute, appends it to its day's file
 * and deletes expired files. Read takes the samples in a time window, groups them by seat, and
 * builds metrics and bucketed points for each seat. After construction, samples, lastAt and
 * healthy are only used under gate. The healthy flag turns false on a bad line, a file error or a
 * full store, and it stays false.
 */
namespace ElbeDex;

/// <summary>
/// Seat CPU/GPU temperature samples: at most one a minute per seat, one JSON line each in a file
/// per UTC day (yyyy-MM-dd.jsonl), kept 30 days. Read gives a TemperatureReport for "24h", "7d" or
/// "30d".
/// </summary>
public sealed class TemperatureHistory
{
    /// <summary>
    /// When MaxSamples is reached, Record first drops expired samples, and it refuses the new
    /// sample if the list is still full.
    /// </summary>
    const int RetentionDays = 30, SampleMinutes = 1, MaxSamples = 2_000_000;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly Regex SeatPattern = new(@"^[\p{L}\p{N}._-]{1,32}$", RegexOptions.CultureInvariant);
    readonly object gate = new();
    readonly string directory;
    readonly List<TemperatureSample> samples = [];
    /// <summary>
    /// Holds each seat's newest sample time; it drives the one-minute limit and is reported as the
    /// seat's last time.
    /// </summary>
    readonly Dictionary<string, DateTime> lastAt = new(StringComparer.Ordinal);
    bool healthy = true;

    public TemperatureHistory(string directory)
    {
        this.directory = Path.GetFullPath(directory);
        try
        {
            Directory.CreateDirectory(this.directory);
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(this.directory, "????-??-??.jsonl").Order())
                foreach (var line in File.ReadLines(file))
                {
                    try
                    {
                        var sample = JsonSerializer.Deserialize<TemperatureSample>(line, Json);
                        // A stored seat that Seat would change or reject is skipped, for example
                        // one with surrounding spaces.
                        if (sample is null || Seat(sample.PcNumber) != sample.PcNumber || sample.AtUtc < cutoff) continue;
                        Keep(sample);
                    }
                    catch (JsonException) { healthy = false; }
                }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { healthy = false; }
    }

    /// <summary>The trimmed seat number, or empty when it is not 1–32 letters, digits, '.', '_' or '-'.</summary>
    public static string Seat(string? pcNumber)
    {
        var seat = (pcNumber ?? string.Empty).Trim();
        return SeatPattern.IsMatch(seat) ? seat : string.Empty;
    }

    /// <summary>False when the seat is invalid, the time is outside the retention window or in the
    /// future, or the seat already has a sample less than a minute before.</summary>
    public bool Record(TemperatureSample sample)
    {
        var seat = Seat(sample.PcNumber);
        var at = sample.AtUtc.ToUniversalTime();
        var now = DateTime.UtcNow;
        // Times up to one minute ahead of now pass: at 12:00, a sample at 12:00:59 is accepted and
        // one at 12:01:30 is refused.
        if (seat.Length == 0 || at > now.AddMinutes(1) || at < now.AddDays(-RetentionDays)) return false;
        var stored = sample with { PcNumber = seat, AtUtc = at };
        lock (gate)
        {
            // With a last sample at 10:00:30, a sample at 10:01:10 is refused and one at 10:01:30
            // is kept; earlier samples are refused too.
            if (lastAt.TryGetValue(seat, out var last) && at < last.AddMinutes(SampleMinutes)) return false;
            if (samples.Count >= MaxSamples) samples.RemoveAll(s => s.AtUtc < now.AddDays(-RetentionDays));
            if (samples.Count >= MaxSamples) { healthy = false; return false; }
            // The sample is kept before the file write, so a failed append leaves it in memory,
            // marks the store unhealthy and still returns true.
            Keep(stored);
            try
            {
                // The file is named after the sample's own UTC day, not after today.
                File.AppendAllText(Path.Combine(directory, at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl"),
                    JsonSerializer.Serialize(stored, Json) + "\n");
                // Names are fixed-width yyyy-MM-dd, so ordinal comparison orders them by date; one
                // extra day keeps the file that holds the cutoff's earlier hours.
                foreach (var old in Directory.EnumerateFiles(directory, "????-??-??.jsonl"))
                    if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(old), now.AddDays(-RetentionDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) < 0)
                        File.Delete(old);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { healthy = false; }
            return true;
        }
    }

    void Keep(TemperatureSample sample)
    {
        samples.Add(sample);
        if (!lastAt.TryGetValue(sample.PcNumber, out var last) || sample.AtUtc > last) lastAt[sample.PcNumber] = sample.AtUtc;
    }

    public TemperatureReport Read(string range, DateTime? nowUtc = null)
    {
        // A range that NetworkReportRanges does not know throws.
        var span = NetworkReportRanges.Span(range) ?? throw new ArgumentException("range");
        var to = nowUtc ?? DateTime.UtcNow;
        var from = to - span;
        lock (gate)
        {
            var window = samples.Where(s => s.AtUtc >= from && s.AtUtc <= to).ToList();
            var seats = window.GroupBy(s => s.PcNumber).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
            {
                var list = g.OrderBy(s => s.AtUtc).ToList();
                // Points are 10-minute buckets for 24 hours and hourly otherwise; Hours and Days
                // always bucket by hour and by day.
                return new TemperatureSeatReport(g.Key, Metric(list, s => s.CpuC, s => s.CpuLoad), Metric(list, s => s.GpuC, s => s.GpuLoad),
                    Buckets(list, span <= TimeSpan.FromHours(24) ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(1)),
                    Buckets(list, TimeSpan.FromHours(1)), Buckets(list, TimeSpan.FromDays(1)),
                    lastAt.TryGetValue(g.Key, out var last) ? last : null);
            }).ToList();
            // The oldest time is taken over all stored samples, not just the window, and is null
            // when there are none.
            return new TemperatureReport(range, from, to, samples.Count == 0 ? null : samples.Min(s => s.AtUtc), SampleMinutes, healthy, seats);
        }
    }

    /// <summary>Histogram keys are 5 °C steps; IdleMin is the lowest reading under 20% load and
    /// LoadMax the highest at 80% load or more.</summary>
    static TemperatureMetric Metric(List<TemperatureSample> list, Func<TemperatureSample, double?> value, Func<TemperatureSample, double?> load)
    {
        // Only finite readings count; a null load fails both load tests, so that reading counts
        // for neither IdleMin nor LoadMax.
        var read = list.Where(s => value(s) is double v && double.IsFinite(v)).Select(s => (s.AtUtc, C: value(s)!.Value, Load: load(s))).ToList();
        if (read.Count == 0) return new(null, null, null, 0, new(), null, null, null);
        var peak = read.MaxBy(r => r.C);
        var idle = read.Where(r => r.Load < 20).Select(r => (double?)r.C).Min();
        var busy = read.Where(r => r.Load >= 80).Select(r => (double?)r.C).Max();
        // Floor comes before the multiplication by 5, so 47.3 goes to 45 and -2 goes to -5.
        var histogram = read.GroupBy(r => (int)Math.Floor(r.C / 5) * 5).ToDictionary(b => b.Key, b => b.Count());
        return new(peak.C, Math.Round(read.Average(r => r.C), 1), read.Min(r => r.C), read.Count, histogram, idle, busy, peak.AtUtc);
    }

    /// <summary>
    /// Integer division of ticks aligns buckets to whole multiples of size, so 10:17 falls in the
    /// 10-minute bucket that starts at 10:10, and day buckets start at midnight.
    /// </summary>
    static List<TemperaturePoint> Buckets(List<TemperatureSample> list, TimeSpan size) => list
        .GroupBy(s => s.AtUtc.Ticks / size.Ticks)
        .Select(g => new TemperaturePoint(new DateTime(g.Key * size.Ticks, DateTimeKind.Utc), Bucket(g, s => s.CpuC), Bucket(g, s => s.GpuC)))
        .ToList();

    static TemperatureBucket Bucket(IEnumerable<TemperatureSample> group, Func<TemperatureSample, double?> value)
    {
        var read = group.Select(value).Where(v => v is double d && double.IsFinite(d)).Select(v => v!.Value).ToList();
        // A bucket without finite readings gives null values and a count of 0.
        return read.Count == 0 ? new(null, null, 0) : new(read.Max(), Math.Round(read.Average(), 1), read.Count);
    }
}
