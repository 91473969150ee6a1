/*
 * Keeps up to thirty days of network scan results in memory, loaded at construction from one
 * JSON-lines file per UTC day, and answers reports bucketed by hour. Record cleans each result,
 * inserts it into the sorted _scans list and appends it to _pending. A timer calls Flush every
 * five seconds, and Dispose stops that timer before one last Flush. _gate guards the lists and
 * flags that caller threads and the timer callback share.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeDex;

using Timer = System.Threading.Timer;

/// <summary>按一小时分桶的网络扫描历史存储。</summary>
public sealed partial class NetworkScanHistory : IDisposable
{
    private const int RetentionDays = 30, MaxScans = 2400, MaxDevicesPerScan = 1024, BucketMinutes = 60;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Regex MacPattern = new("^[0-9A-Fa-f]{2}([-:]?[0-9A-Fa-f]{2}){5}$", RegexOptions.CultureInvariant);

    private sealed record StoredDevice(string M, string I, string N, string S, bool F);
    private sealed record StoredScan(DateTime At, DateTime Done, IReadOnlyList<string> Subnets, IReadOnlyList<StoredDevice> Devices, string Trigger, string Error);

    private readonly object _gate = new();
    private readonly object _diskGate = new();
    private readonly string _directory;
    private readonly List<StoredScan> _scans = [];
    private readonly List<StoredScan> _pending = [];
    private readonly Timer _timer;
    private bool _disposed, _healthy = true;
    private DateTime _diskPrunedAtUtc;

    public NetworkScanHistory(string directory)
    {
        _directory = Path.GetFullPath(directory);
        try
        {
            Directory.CreateDirectory(_directory);
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
            // Files are named by UTC day. A name that does not parse, or a day before the cutoff
            // date, is deleted rather than loaded, and a failed delete only marks storage
            // unhealthy.
            foreach (var path in Directory.EnumerateFiles(_directory, "????-??-??.jsonl").Order())
            {
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day) || day < cutoff.Date)
                {
                    try { File.Delete(path); } catch (IOException) { _healthy = false; }
                    continue;
                }
                // Oversized files and lines, and lines that are not valid JSON, are skipped and
                // mark storage unhealthy while the rest still loads.
                if (new FileInfo(path).Length > 50_000_000) { _healthy = false; continue; }
                foreach (var line in File.ReadLines(path))
                {
                    if (line.Length > 400_000) { _healthy = false; continue; }
                    try { var scan = JsonSerializer.Deserialize<StoredScan>(line, Json); if (scan != null && scan.At >= cutoff) _scans.Add(scan); }
                    catch (JsonException) { _healthy = false; }
                }
            }
            // Trim, Latest and Read all rely on _scans being ordered by start time.
            _scans.Sort((a, b) => a.At.CompareTo(b.At));
            Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _healthy = false; }
        // An I/O failure keeps whatever has loaded so far, and the Flush timer still starts; it
        // first fires five seconds after construction.
        _timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public bool StorageHealthy { get { lock (_gate) return _healthy; } }

    /// <summary>最近一次扫描结果。</summary>
    public NetworkScanResult? Latest { get { lock (_gate) return _scans.Count > 0 ? ToResult(_scans[^1]) : null; } }

    public bool Record(NetworkScanResult result, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var at = result.StartedAtUtc.ToUniversalTime();
        // A result that starts more than five minutes ahead of now, or before the retention
        // window, is refused with false.
        if (at > now.AddMinutes(5) || at < now.AddDays(-RetentionDays)) return false;
        var devices = new List<StoredDevice>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var device in result.Devices)
        {
            var mac = NormalizeMac(device.Mac);
            // Bad or repeated MACs are skipped before the cap check, so the first observation of
            // each MAC wins and at most 1024 distinct devices are kept.
            if (mac.Length == 0 || !seen.Add(mac)) continue;
            if (devices.Count >= MaxDevicesPerScan) break;
            devices.Add(new StoredDevice(mac, Clip(device.Ip, 45), Clip(device.Name, 64), Clip(device.Seat, 32), device.Self));
        }
        var stored = new StoredScan(at, result.CompletedAtUtc.ToUniversalTime(),
            result.Subnets.Take(16).Select(s => Clip(s, 40)).ToArray(), devices, Clip(result.Trigger, 20), Clip(result.Error, 200));
        lock (_gate)
        {
            // After Dispose no scan is accepted, so nothing can be queued once the final Flush has
            // run.
            if (_disposed) return false;
            _scans.Add(stored);
            _scans.Sort((a, b) => a.At.CompareTo(b.At));
            _pending.Add(stored);
            Trim();
        }
        return true;
    }

    public NetworkReport Read(string range, DateTime? nowUtc = null, bool scanning = false)
    {
        var span = NetworkReportRanges.Span(range) ?? throw new ArgumentException("range");
        var now = nowUtc ?? DateTime.UtcNow;
        // The window ends at the top of the next UTC hour. At 14:37, end is 15:00, and a 24-hour
        // range gives count 24 and from 15:00 the previous day.
        var end = new DateTime(now.Ticks / TimeSpan.TicksPerHour * TimeSpan.TicksPerHour, DateTimeKind.Utc).AddHours(1);
        var count = (int)(span.TotalMinutes / BucketMinutes);
        var from = end.AddMinutes(-count * BucketMinutes);
        lock (_gate)
        {
            var window = _scans.Where(scan => scan.At >= from && scan.At < end).ToList();
            // Coverage lets each device line tell an hour with no scan ('-') from an hour that was
            // scanned but had the device absent ('0').
            var coverage = new bool[count];
            foreach (var scan in window)
            {
                var bucket = BucketOf(scan.At, from);
                if (bucket >= 0 && bucket < count) coverage[bucket] = true;
            }
            var latest = _scans.Count > 0 ? _scans[^1] : null;
            var onlineNow = new HashSet<string>(latest?.Devices.Select(device => device.M) ?? Array.Empty<string>(), StringComparer.Ordinal);
            var map = new Dictionary<string, (StoredDevice Last, DateTime First, DateTime LastSeen, int Hits, char[] Line)>(StringComparer.Ordinal);
            foreach (var scan in window)
            {
                var bucket = BucketOf(scan.At, from);
                foreach (var device in scan.Devices)
                {
                    // The tuple is copied out of the dictionary, but its char array is shared, so
                    // marking a bucket in place persists.
                    if (!map.TryGetValue(device.M, out var entry))
                    {
                        var line = new char[count];
                        for (var i = 0; i < count; i++) line[i] = coverage[i] ? '0' : '-';
                        entry = (device, scan.At, scan.At, 0, line);
                    }
                    // Because window is in start order, the IP comes from the latest scan, name
                    // and seat keep the last non-empty value, and F stays true once set.
                    var last = entry.Last with { I = device.I, N = device.N.Length > 0 ? device.N : entry.Last.N, S = device.S.Length > 0 ? device.S : entry.Last.S, F = device.F || entry.Last.F };
                    if (bucket >= 0 && bucket < count) entry.Line[bucket] = '1';
                    map[device.M] = (last, entry.First, scan.At, entry.Hits + 1, entry.Line);
                }
            }
            // Devices in the newest stored scan come first, then they sort by numeric IPv4 with
            // non-IPv4 entries last, then by MAC.
            var devices = map.Values.Select(entry => new NetworkReportDevice(entry.Last.M, entry.Last.I, entry.Last.N, entry.Last.S,
                entry.Last.F, entry.First, entry.LastSeen, entry.Hits, onlineNow.Contains(entry.Last.M), new string(entry.Line)))
                .OrderByDescending(device => device.OnlineNow).ThenBy(device => IpOrder(device.Ip)).ThenBy(device => device.Mac, StringComparer.Ordinal).ToList();
            // The newest scan's duration in milliseconds is clamped, so a Done before At gives 0.
            return new NetworkReport(range, from, end, BucketMinutes, count, window.Count, latest?.At,
                latest is null ? 0 : (int)Math.Clamp((latest.Done - latest.At).TotalMilliseconds, 0, int.MaxValue),
                latest?.Subnets ?? Array.Empty<string>(), latest?.Error ?? "", devices, _healthy, scanning);
        }
    }

    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        using (var ended = new ManualResetEvent(false))
            if (_timer.Dispose(ended)) ended.WaitOne(TimeSpan.FromSeconds(10));
        Flush();
    }

    private void PruneDiskFiles()
    {
        var now = DateTime.UtcNow;
        // This runs at most once per ten minutes. The field starts at DateTime.MinValue, so the
        // first call goes ahead.
        if (now - _diskPrunedAtUtc < TimeSpan.FromMinutes(10)) return;
        _diskPrunedAtUtc = now;
        // The cutoff is a date, so a file dated exactly thirty days back survives. Errors here are
        // ignored and leave health unchanged.
        var cutoff = now.AddDays(-RetentionDays).Date;
        try
        {
            foreach (var path in Directory.EnumerateFiles(_directory, "????-??-??.jsonl"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day) && day < cutoff)
                    File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Trim()
    {
        // This uses the real clock even when Record was given nowUtc. Because _scans is sorted,
        // RemoveRange drops the oldest scans beyond 2400.
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        _scans.RemoveAll(scan => scan.At < cutoff);
        if (_scans.Count > MaxScans) _scans.RemoveRange(0, _scans.Count - MaxScans);
    }

    /// <summary>
    /// A scan 90 minutes after from maps to bucket 1, and a scan before from maps to a negative
    /// index, which callers discard.
    /// </summary>
    private static int BucketOf(DateTime at, DateTime from) => (int)Math.Floor((at - from).TotalMinutes / BucketMinutes);
    private static NetworkScanResult ToResult(StoredScan scan) => new(scan.At, scan.Done, scan.Subnets,
        scan.Devices.Select(device => new NetworkDeviceObservation(device.M, device.I, device.N, device.S, device.F)).ToList(), scan.Trigger, scan.Error);

    internal static long IpOrder(string ip)
    {
        var parts = (ip ?? "").Split('.');
        if (parts.Length != 4) return long.MaxValue;
        long value = 0;
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var octet) || octet > 255) return long.MaxValue;
            value = value * 256 + octet;
        }
        return value;
    }

    public static string NormalizeMac(string value)
    {
        var trimmed = (value ?? "").Trim();
        // Twelve hex digits in pairs with optional '-' or ':' separators are accepted, so
        // aa:bb:cc:dd:ee:ff becomes AA-BB-CC-DD-EE-FF. All-zero and all-F addresses return empty,
        // which Record skips.
        if (!MacPattern.IsMatch(trimmed)) return "";
        var hex = trimmed.Replace("-", "").Replace(":", "").ToUpperInvariant();
        return hex is "000000000000" or "FFFFFFFFFFFF" ? "" : string.Join("-", Enumerable.Range(0, 6)
            .Select(i => hex.Substring(i * 2, 2)));
    }

    private static string Clip(string? value, int max)
    {
        var text = InputSecurity.NormalizePlainText(value ?? "", max, false).Trim();
        // The normalized text is cut again, so the result never exceeds max characters.
        return text.Length <= max ? text : text[..max];
    }
}
