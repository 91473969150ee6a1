/*
 * Keeps per-seat battery history in memory and persists it under one directory: the collection
 * switch in collection.json, daily yyyy-MM-dd.jsonl archives, and latest.json with the newest
 * snapshot per seat. The constructor reloads all three, keeping only the last 30 days, then calls
 * Flush once and again every ten seconds from a timer. Record accepts snapshots only while
 * collection is enabled and only for the current epoch, and feeds each device through Add, which
 * thins the samples into points. Read buckets those points into a report with a battery-life
 * estimate. All shared state is guarded by gate.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Buffers;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Npgsql;

namespace ElbeDex;

public sealed partial class BatteryHistory : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly object gate = new(), diskGate = new();
    readonly string directory;
    readonly Action<string>? log;
    readonly Dictionary<string, Latest> latest = new(StringComparer.Ordinal);
    readonly Dictionary<string, Entry> devices = new(StringComparer.Ordinal);
    readonly Dictionary<string, List<BatteryPoint>> points = new(StringComparer.Ordinal);
    readonly List<Entry> pending = [];
    readonly System.Threading.Timer timer;
    DateTime pruned;
    bool historyHealthy = true, writeHealthy = true, capacityHealthy = true;
    bool disposed;
    BatteryCollectionControl control = new(false, null, "", 15, 0);
    int pointCount;
    long revision = 1, savedRevision;
    public BatteryCollectionControl Control { get { lock (gate) return control; } }
    public BatteryCollectionControl SetCollection(bool enabled, DateTime? now = null)
    { lock (gate) { if (control.Enabled == enabled) return control; var next = new BatteryCollectionControl(enabled, enabled ? now ?? DateTime.UtcNow : null, Guid.NewGuid().ToString("N"), 15, control.Revision + 1); var path = Path.Combine(directory, "collection.json"); var temp = path + ".tmp"; Directory.CreateDirectory(directory); File.WriteAllText(temp, JsonSerializer.Serialize(next, Json)); File.Move(temp, path, true); control = next; return next; } }
    public BatteryHistory(string directory, Action<string>? log = null)
    {
        this.directory = Path.GetFullPath(directory);
        this.log = log;
        try
        {
            Directory.CreateDirectory(this.directory);
            var cutoff = DateTime.UtcNow.AddDays(-30);
            // A stored switch is used only if the file is under 4096 bytes, its epoch parses as an
            // N-format GUID, and an enabled switch carries EnabledAtUtc. The interval is forced
            // back to 15.
            var controlPath = Path.Combine(this.directory, "collection.json"); if (File.Exists(controlPath) && new FileInfo(controlPath).Length < 4096) { var loaded = JsonSerializer.Deserialize<BatteryCollectionControl>(File.ReadAllText(controlPath), Json); if (loaded != null && Guid.TryParseExact(loaded.Epoch, "N", out _) && (!loaded.Enabled || loaded.EnabledAtUtc != null)) control = loaded with { IntervalMinutes = 15 }; }
            // Ordering by name makes the archives load in date order, so Add sees older rows
            // first.
            foreach (var file in Directory.EnumerateFiles(this.directory, "????-??-??.jsonl").Order())
            {
                if (!Day(file, out var day) || day < cutoff.Date) continue;
                if (new FileInfo(file).Length > 64L * 1024 * 1024) { ReadFailed(file + ": archive exceeds 64 MiB"); continue; }
                foreach (var line in File.ReadLines(file))
                {
                    if (line.Length > 4096) { ReadFailed(file + ": archive row exceeds 4096 characters"); continue; }
                    try
                    {
                        var entry = JsonSerializer.Deserialize<Entry>(line, Json);
                        // Rows are skipped if their seat does not normalize to itself, if they are
                        // older than 30 days, or if they are more than a minute in the future.
                        if (entry is null || TemperatureHistory.Seat(entry.PcNumber) != entry.PcNumber || entry.AtUtc < cutoff || entry.AtUtc > DateTime.UtcNow.AddMinutes(1)) continue;
                        var snapshot = BatteryValidation.Normalize(new ClientBatterySnapshot(entry.AtUtc, new[] { entry.Device }, "ok"));
                        if (snapshot?.Devices.Count != 1) continue;
                        // persist is false so rows already on disk are not queued again.
                        Add(entry with { Device = snapshot.Devices[0] }, false);
                    }
                    catch (JsonException exception) { ReadFailed(file + ": " + exception.Message); }
                }
            }
            var latestPath = Path.Combine(this.directory, "latest.json");
            if (File.Exists(latestPath) && new FileInfo(latestPath).Length <= 16L * 1024 * 1024)
                foreach (var l in (JsonSerializer.Deserialize<Latest[]>(File.ReadAllText(latestPath), Json) ?? []).Take(1024))
                {
                    var snapshot = BatteryValidation.Normalize(l.Snapshot);
                    var seat = TemperatureHistory.Seat(l.PcNumber);
                    if (snapshot is null || seat.Length == 0) continue;
                    latest[seat] = new Latest(seat, snapshot);
                    foreach (var d in snapshot.Devices)
                    {
                        var key = seat + ":" + d.DeviceId;
                        // Snapshots from latest.json update the device table only when they are
                        // newer, but they add no points.
                        if (!devices.TryGetValue(key, out var current) || current.AtUtc < snapshot.CapturedAtUtc) devices[key] = new(seat, snapshot.CapturedAtUtc, d);
                    }
                }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { ReadFailed(exception.GetType().Name + ": " + exception.Message); }
        Flush();
        timer = new System.Threading.Timer(_ => Flush(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }
    /// <summary>
    /// AssumeUniversal with AdjustToUniversal gives a UTC day, so it compares correctly with the
    /// UTC cutoff.
    /// </summary>
    static bool Day(string path, out DateTime day) => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out day);
    /// <summary>
    /// Only the first failure is logged, and the flag never resets.
    /// </summary>
    void ReadFailed(string reason) { if (historyHealthy) Log("battery-history read failed: " + reason); historyHealthy = false; }
    void CapacityFailed() { if (capacityHealthy) Log($"battery-history capacity exceeded; devices={devices.Count}, points={pointCount}, pending={pending.Count}"); capacityHealthy = false; }
    /// <summary>
    /// Exceptions from the log callback are swallowed so logging cannot break loading or recording.
    /// </summary>
    void Log(string message) { try { log?.Invoke(message); } catch (Exception) { } }
    public bool Record(string pcNumber, ClientBatterySnapshot snapshot, DateTime? now = null)
    {
        // This is a quick exit outside the lock; the switch is checked again under gate because it
        // may change in between.
        if (!Control.Enabled) return false;
        var at = now ?? DateTime.UtcNow;
        var seat = TemperatureHistory.Seat(pcNumber);
        var captured = BatteryValidation.Normalize(snapshot, at);
        if (seat.Length == 0 || captured is null || captured.CapturedAtUtc < at.AddMinutes(-20)) return false;
        lock (gate)
        {
            // The two-second allowance accepts snapshots captured just before collection was
            // enabled.
            if (!control.Enabled || captured.CollectionEpoch != control.Epoch || captured.CapturedAtUtc < control.EnabledAtUtc?.AddSeconds(-2)) return false;
            // At most 1024 seats are tracked, and a new seat beyond that is refused.
            if (disposed || !latest.ContainsKey(seat) && latest.Count >= 1024) return false;
            if (latest.TryGetValue(seat, out var old) && captured.CapturedAtUtc <= old.Snapshot.CapturedAtUtc) return false;
            latest[seat] = new(seat, captured);
            revision++;
            foreach (var d in captured.Devices) Add(new(seat, captured.CapturedAtUtc, d), true);
            return true;
        }
    }
    void Add(Entry entry, bool persist)
    {
        var key = entry.PcNumber + ":" + entry.Device.DeviceId;
        // The device table stops growing at 32768 keys.
        if (!devices.ContainsKey(key) && devices.Count >= 32768) { CapacityFailed(); return; }
        if (devices.TryGetValue(key, out var current) && entry.AtUtc <= current.AtUtc) return;
        devices[key] = entry;
        if (!points.TryGetValue(key, out var list)) points[key] = list = [];
        var last = list.LastOrDefault();
        // The device entry is always updated, but a point is kept only when at least 5 minutes
        // have passed since the last one, and only when at least an hour has passed if percent,
        // level and charging are unchanged.
        if (last is not null && entry.AtUtc - last.AtUtc < TimeSpan.FromMinutes(5)) return;
        if (last is not null && entry.AtUtc - last.AtUtc < TimeSpan.FromHours(1) && last.Percent == entry.Device.Percent && last.Level == entry.Device.Level && last.Charging == entry.Device.Charging) return;
        if (pointCount >= 1000000 || persist && pending.Count >= 10000) { CapacityFailed(); return; }
        list.Add(new(entry.AtUtc, entry.Device.Percent, entry.Device.Level, entry.Device.Charging)); pointCount++; if (persist) pending.Add(entry);
    }
    public BatteryReport Read(DateTime? now = null)
    {
        var time = now ?? DateTime.UtcNow;
        lock (gate)
        {
            // Buckets widen as the device count grows so the total number of points stays bounded.
            // With 1000 devices, 120000/1000=120 and 720/120=6 give 12 hours (the minimum). With
            // 20000 devices, 120000/20000=6 and 720/6 give 120 hours.
            var bucketHours = Math.Max(12, (int)Math.Ceiling(720.0 / Math.Max(1, 120000 / Math.Max(1, devices.Count))));
            // When a seat has a latest snapshot, only devices still present in it are reported.
            var rows = devices.Where(k => k.Value.AtUtc >= time.AddDays(-30) && (!latest.TryGetValue(k.Value.PcNumber, out var l) || l.Snapshot.Devices.Any(d => d.DeviceId == k.Value.Device.DeviceId)))
                .Select(k =>
                {
                    var current = control.Enabled && latest.TryGetValue(k.Value.PcNumber, out var l) && l.Snapshot.CollectionEpoch == control.Epoch && l.Snapshot.Devices.Any(d => d.DeviceId == k.Value.Device.DeviceId);
                    // 36000000000 ticks is one hour. Each bucket keeps its lowest reading, and a
                    // null percent sorts as 101, so it loses to any real value.
                    var raw = (points.GetValueOrDefault(k.Key, [])).Where(p => p.AtUtc >= time.AddDays(-30)).GroupBy(p => p.AtUtc.Ticks / (36000000000L * bucketHours)).Select(g => g.OrderBy(p => p.Percent ?? 101).First()).OrderBy(p => p.AtUtc).ToArray();
                    return new BatteryDeviceReport(k.Value.PcNumber, k.Value.Device, k.Value.AtUtc, current, raw, Estimate(points.GetValueOrDefault(k.Key, []), k.Value.Device, time));
                }).OrderBy(d => d.PcNumber).ThenBy(d => d.Device.Name).ToArray();
            // Failures are reported in this priority: write, then history, then capacity.
            var status = !writeHealthy ? "write-failed" : !historyHealthy ? "history-unreadable" : !capacityHealthy ? "capacity-exceeded" : null;
            return BatteryInventory.Current(new(time, 15, 30, status is null, rows, latest.Values.Where(l => l.Snapshot.CapturedAtUtc >= time.AddDays(-30) && control.Enabled && l.Snapshot.CollectionEpoch == control.Epoch).Select(l => new BatterySeatCollection(l.PcNumber, l.Snapshot.CapturedAtUtc, l.Snapshot.Status, l.Snapshot.Devices.Count)).OrderBy(l => l.PcNumber).ToArray(), bucketHours, control, status));
        }
    }
    static double? Estimate(List<BatteryPoint> points, BatteryDevice device, DateTime now)
    {
        if (device.Percent is not int percent || device.Charging == true) return null;
        var readings = points.Where(p => p.AtUtc >= now.AddDays(-30) && p.Percent is not null).ToArray();
        // The estimate uses only readings after the last charge, meaning a reading that is
        // charging or more than 5 points above the previous one. At least 8 readings must follow
        // that point.
        int restore = 0; for (int i = 1; i < readings.Length; i++) if (readings[i].Percent > readings[i - 1].Percent + 5 || readings[i].Charging == true) restore = i; if (readings.Length - restore < 8) return null;
        var first = readings[restore]; var last = readings[^1]; double hours = (last.AtUtc - first.AtUtc).TotalHours; int drop = first.Percent!.Value - last.Percent!.Value;
        // For example, a device now at 40% that dropped 20 points over 48 hours gives 40/20*48/24
        // = 4.0 days. The result is capped at 365, and it is null under 24 hours or under a
        // 5-point drop.
        return hours >= 24 && drop >= 5 ? Math.Min(365, Math.Round(device.Percent.Value / (double)drop * hours / 24, 1)) : null;
    }
    public void Dispose()
    {
        // The flag is set under gate so a second Dispose returns early and Record refuses new
        // data. The timer is stopped before the final Flush.
        lock (gate) { if (disposed) return; disposed = true; }
        timer.Dispose();
        Flush();
    }
    sealed record Entry(string PcNumber, DateTime AtUtc, BatteryDevice Device);
    sealed record Latest(string PcNumber, ClientBatterySnapshot Snapshot);
}
