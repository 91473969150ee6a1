/*
 * Measures how a matched game performs on this machine and keeps per-day counters of play time,
 * frame rate and sensor readings. A background loop checks the foreground window every five
 * seconds and matches it against a catalog fetched from the central server. While a game is
 * active, an ETW session's callback counts DXGI and Direct3D 9 present events for the foreground
 * process. Each tick hands those counts and the latest hardware snapshot to Observe, which splits
 * the interval at hour boundaries and folds it into counters under the shared `_sync` lock. Report
 * returns a small rotating selection of those counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using ElbeDex;

namespace PcCafeClient;

internal sealed class ClientGamePerformance : IDisposable
{
    /// <summary>
    /// The process-wide instance. The first Report call creates it through the private constructor,
    /// which starts catalog loading and sampling.
    /// </summary>
    private static readonly Lazy<ClientGamePerformance> Shared = new(() => new());
    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    /// <summary>
    /// The latest hardware snapshot, shared by every instance. UpdateHardware writes it, and so
    /// does the sensor refresh inside Sample; it is read with Volatile so no lock is needed.
    /// </summary>
    private static ClientProcessListSnapshot? _latestHardware;
    private readonly object _sync = new();
    /// <summary>
    /// Accumulated counters, keyed by the newline-joined key built in Observe. Guarded by `_sync`
    /// and capped at 64 entries.
    /// </summary>
    private readonly Dictionary<string, GamePerformanceCounter> _counters = [];
    /// <summary>
    /// Present counts for the current five-second window, keyed by the 64-bit value at the start of
    /// each event payload. The trace callback fills it and Sample reads and clears it, both under
    /// `_sync`.
    /// </summary>
    private readonly Dictionary<long, PresentWindow> _presents = [];
    private readonly Func<ForegroundWindowActivity>? _foregroundForTest;
    private readonly Func<ClientProcessListSnapshot?>? _hardwareForTest;
    private readonly CancellationTokenSource _stop = new();
    private CentralPaidGameRecommendationSnapshot[] _catalog = [];
    private TraceEventSession? _trace;
    /// <summary>
    /// The process id the trace callback accepts, or 0 when no game is active. Written by Sample
    /// and read on the trace thread.
    /// </summary>
    private int _foregroundPid;
    /// <summary>
    /// Present events stamped earlier than this are dropped. Sample resets it whenever the accepted
    /// process id changes.
    /// </summary>
    private DateTime _windowStartUtc;
    /// <summary>
    /// Advances on every Snapshot call that has more than four counters, so successive reports
    /// rotate through older entries.
    /// </summary>
    private int _reportCursor;
    /// <summary>
    /// Trace state, read by Sample and passed to Observe. `no-present-events` means the session is
    /// running; the other values name why it is not.
    /// </summary>
    private string _status = "collector-unavailable";
    /// <summary>
    /// Per-process runtime identity cache, keyed by process id and capped at 64 entries.
    /// </summary>
    private readonly Dictionary<int, (string ProcessName, string RuntimeId, DateTime? StartedAtUtc)> _runtimes = [];
    private Task? _sensorRefresh;
    private DateTime _nextSensorRefreshAtUtc;

    public static IReadOnlyList<GamePerformanceCounter> Report() => Shared.Value.Snapshot();

    internal static void UpdateHardware(ClientProcessListSnapshot snapshot) => Volatile.Write(ref _latestHardware, snapshot);

    private ClientGamePerformance() : this(null, null, null) { }

    internal ClientGamePerformance(
        Func<ForegroundWindowActivity>? foreground,
        Func<ClientProcessListSnapshot?>? hardware,
        IReadOnlyList<CentralPaidGameRecommendationSnapshot>? catalog,
        bool startSampling = true)
    {
        // The two injected sources replace the foreground probe and the shared hardware snapshot.
        // Passing a catalog also suppresses the background catalog download.
        _foregroundForTest = foreground;
        _hardwareForTest = hardware;
        _catalog = catalog?.ToArray() ?? [];
        // With startSampling false, no background work starts, so Observe and Snapshot can be
        // driven directly.
        if (!startSampling) return;
        // Disposing on process exit cancels the loops and stops the ETW session so it does not
        // outlive this process.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        if (catalog is null) Task.Run(LoadCatalog);
        Task.Run(Sample);
    }

    private void Trace()
    {
        try
        {
            // The session name includes this process id, so each client process gets its own
            // session. Disposing the session stops it, and the 4 MB buffer bounds its memory.
            using var session = new TraceEventSession("PcCafePresent-" + Environment.ProcessId, TraceEventSessionOptions.Create) { StopOnDispose = true, BufferSizeMB = 4 };
            _trace = session;
            session.Source.AllEvents += e =>
            {
                try
                {
                    // Presents from any process other than the current foreground game are ignored
                    // before the payload is read.
                    if (e.ProcessID != Volatile.Read(ref _foregroundPid)) return;
                    var dxgiPresent = e.ProviderGuid == Dxgi && e.ID is (TraceEventID)42 or (TraceEventID)55;
                    var d3d9Present = e.ProviderGuid == D3d9 && e.ID == (TraceEventID)1;
                    if (!dxgiPresent && !d3d9Present) return;
                    var data = e.EventData();
                    // DXGI payloads need at least 16 bytes, because the flag word at offset 8 is
                    // read; Direct3D 9 payloads need at least 12. Shorter events are skipped
                    // instead of throwing.
                    if (data.Length < (dxgiPresent ? 16 : 12)) return;
                    // A DXGI present whose flag word at byte 8 has its low bit set is not counted.
                    if (dxgiPresent && (BitConverter.ToUInt32(data, 8) & 1) != 0) return;
                    var thread = BitConverter.ToInt64(data, 0);
                    lock (_sync)
                    {
                        // Events before the current window start are dropped. At most 32 distinct
                        // keys are tracked; a 33rd new key is ignored, while existing keys keep
                        // counting.
                        if (e.TimeStamp.ToUniversalTime() < _windowStartUtc || _presents.Count >= 32 && !_presents.ContainsKey(thread)) return;
                        var now = e.TimeStampRelativeMSec;
                        // Each key keeps its count plus the relative times of its first and last
                        // present, which Sample turns into a frame count and a time span.
                        _presents[thread] = _presents.TryGetValue(thread, out var before)
                            ? new(before.Count + 1, before.FirstMs, now)
                            : new(1, now, now);
                    }
                }
                catch { }
            };
            session.EnableProvider(Dxgi, TraceEventLevel.Verbose, unchecked((ulong)-9223372036854775806L));
            session.EnableProvider(D3d9, TraceEventLevel.Verbose, unchecked((ulong)-9223372036854775806L));
            // This value is the only status Observe accepts as trustworthy for FPS. It is set once
            // both providers are enabled and before events start flowing.
            Volatile.Write(ref _status, "no-present-events");
            // Blocks this long-running task until the session is disposed, either by Sample after
            // a minute without a game or by Dispose.
            session.Source.Process();
        }
        catch (UnauthorizedAccessException) { Volatile.Write(ref _status, "permission-required"); }
        catch (Win32Exception error) when (error.NativeErrorCode == 5) { Volatile.Write(ref _status, "permission-required"); }
        catch { Volatile.Write(ref _status, "collector-unavailable"); }
        finally { _trace = null; }
    }

    /// <summary>
    /// Keeps the game catalog current until Dispose cancels `_stop`. Failures are swallowed, and
    /// the previous catalog stays in use.
    /// </summary>
    private async Task LoadCatalog()
    {
        // The 15 second timeout and 512 KiB response cap bound one download.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 512 * 1024 };
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Uses the first endpoint in the saved connection profile. If the file is missing,
                // cannot be parsed or lists no endpoint, a built-in fallback is used.
                var endpoint = File.Exists(StoragePaths.CentralServerConnectionProfilePath)
                    ? JsonSerializer.Deserialize<CentralServerConnectionProfile>(
                        await File.ReadAllTextAsync(StoragePaths.CentralServerConnectionProfilePath, _stop.Token),
                        new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Endpoints.FirstOrDefault() ?? "https://central.example/"
                    : "https://central.example/";
                var latest = JsonSerializer.Deserialize<CentralPaidGameRecommendationSnapshot[]>(
                    await client.GetStringAsync(endpoint.TrimEnd('/') + "/games/performance-catalog", _stop.Token),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // A catalog of more than 2000 entries, or a null result, is discarded and the old
                // catalog kept.
                if (latest is { Length: <= 2000 }) Volatile.Write(ref _catalog, latest);
            }
            catch { }
            // Retries after one minute while no catalog has been loaded, then refreshes every 30
            // minutes.
            try { await Task.Delay(TimeSpan.FromMinutes(_catalog.Length == 0 ? 1 : 30), _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The driver loop, ticking every five seconds until `_stop` is cancelled. Its locals carry
    /// state from one tick to the next: the previous foreground window, the previous recommendation
    /// id, when a game was last seen, and the event-loss high-water mark.
    /// </summary>
    private async Task Sample()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        var watch = Stopwatch.GetTimestamp();
        long highWater = 0;
        DateTime startedUtc = DateTime.MinValue;
        DateOnly? prunedDay = null;
        ForegroundWindowActivity? previous = null;
        string? previousRecommendationId = null;
        try
        {
        while (await timer.WaitForNextTickAsync(_stop.Token))
        {
            var now = DateTime.UtcNow;
            // The day is taken after a fixed nine-hour shift, the same shift SplitSample uses.
            // Retention pruning therefore runs once per shifted day.
            var today = DateOnly.FromDateTime(now.AddHours(9));
            if (prunedDay != today)
            {
                lock (_sync)
                {
                    foreach (var key in _counters.Where(p => !GamePerformancePolicy.IsRetained(p.Value, now)).Select(p => p.Key).ToArray())
                        _counters.Remove(key);
                }
                prunedDay = today;
            }
            // The real time since the last tick, which can differ from five seconds. Observe is
            // skipped when it is zero or above ten seconds.
            var elapsed = Stopwatch.GetElapsedTime(watch);
            var seconds = elapsed.TotalSeconds;
            watch = Stopwatch.GetTimestamp();
            try
            {
                var foreground = _foregroundForTest?.Invoke()
                    ?? ForegroundWindowActivityProbe.Capture(null);
                // Match receives a counter that carries only the foreground process name and
                // window caption. A non-null result means a catalog game is in front.
                var recommendation = GamePerformancePolicy.Match(new GamePerformanceCounter("", "", foreground.ProcessName, foreground.Caption,
                    "", "", 0, "", 0, 0, 0, null, null, 0, 0, 0, 0, 0, "", "", "", "", 0, "", null, null, null, null, null, null, null, null, 0, 0, null, null, 0, 0, 0, 0, null, null, null, null), Volatile.Read(ref _catalog));
                var active = recommendation is not null;
                // Refreshes the runtime identity when the game process changes, so a restarted
                // game with a new start time gets a new runtime id.
                if (active && foreground.ProcessId != previous?.ProcessId) ResolveRuntime(foreground, refresh: true);
                if (active)
                {
                    // The trace starts only on the first active tick after being stopped. It runs
                    // as a long-running task because Process blocks.
                    if (startedUtc == DateTime.MinValue)
                        Task.Factory.StartNew(Trace, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    startedUtc = now;
                }
                else if (startedUtc != DateTime.MinValue && now - startedUtc > TimeSpan.FromMinutes(1))
                {
                    _trace?.Dispose();
                    startedUtc = DateTime.MinValue;
                }
                PresentWindow presentation;
                long frames;
                double frameSeconds;
                lock (_sync)
                {
                    // The key with the most presents stands for the window. Count minus one gives
                    // frame intervals. For example, 301 presents spread over 4980 ms give 300
                    // frames in 4.98 seconds.
                    presentation = _presents.Count == 0 ? default : _presents.Values.MaxBy(p => p.Count);
                    frames = Math.Max(0, presentation.Count - 1);
                    frameSeconds = (presentation.LastMs - presentation.FirstMs) / 1000;
                    _presents.Clear();
                    // A new accepted process id moves the window start to now, so events stamped
                    // before the switch are not counted.
                    if (Volatile.Read(ref _foregroundPid) != (active ? foreground.ProcessId : 0)) _windowStartUtc = now;
                }
                Volatile.Write(ref _foregroundPid, active ? foreground.ProcessId : 0);
                var status = Volatile.Read(ref _status);
                var lost = _trace?.Source.EventsLost;
                // EventsLost is cumulative. Any change since the last tick zeroes this tick's
                // frames and marks the status `events-lost`.
                var highWaterNow = lost ?? highWater;
                if (highWaterNow != highWater)
                {
                  frames = 0;
                  status = "events-lost";
                }
                highWater = highWaterNow;
                var hardware = _hardwareForTest?.Invoke() ?? Volatile.Read(ref _latestHardware);
                // With no shared snapshot yet, an identity snapshot is captured on this thread and
                // published for later ticks.
                if (active && hardware is null)
                {
                    hardware = ClientProcessSnapshotProvider.CaptureGamePerformanceIdentity();
                    Volatile.Write(ref _latestHardware, hardware);
                }
                // Sensor refresh runs in the background at most every 30 seconds, one at a time,
                // and only when the snapshot is at least 30 seconds old or has an unparsable
                // capture time.
                if (active && hardware is not null && _hardwareForTest is null && now >= _nextSensorRefreshAtUtc && (_sensorRefresh is null || _sensorRefresh.IsCompleted)
                    && (!DateTime.TryParse(hardware.CapturedAtUtc, out var hardwareAt) || now - hardwareAt.ToUniversalTime() >= TimeSpan.FromSeconds(30)))
                {
                    _nextSensorRefreshAtUtc = now.AddSeconds(30);
                    var identity = hardware;
                    _sensorRefresh = Task.Run(() =>
                    {
                        try
                        {
                            var refreshed = ClientProcessSnapshotProvider.CaptureGamePerformanceSensors(identity);
                            if (!_stop.IsCancellationRequested) UpdateHardware(refreshed);
                        }
                        catch { }
                    });
                }
                // A tick is recorded only when the same process, with the same name and
                // recommendation, was also in front on the previous tick. The first tick after a
                // switch therefore only establishes the baseline.
                if (active && hardware is not null && previous is not null && foreground.ProcessId > 0 && foreground.ProcessId == previous.ProcessId
                    && foreground.ProcessName == previous.ProcessName && recommendation!.RecommendationId == previousRecommendationId
                    && seconds > 0 && seconds <= 10)
                {
                    // The live metrics tuple is passed to Observe as the monitor refresh rate and
                    // the RAM usage percent. With injected hardware, both are null.
                    var live = _hardwareForTest is null
                        ? ClientProcessSnapshotProvider.CaptureGamePerformanceForegroundMetrics(foreground.ProcessId)
                        : ((double?)null, (double?)null);
                    Observe(foreground, recommendation!, hardware, seconds, frameSeconds, frames, status, now, live.Item1, live.Item2);
                }
                previous = foreground;
                previousRecommendationId = recommendation?.RecommendationId;
            }
            catch
            {
                previous = null;
                previousRecommendationId = null;
                Volatile.Write(ref _foregroundPid, 0);
            }
        }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Splits the interval that ends at `now` into pieces that do not cross an hour boundary of the
    /// shifted clock. For now = 10:00:03 UTC and 5 seconds, the result is 09:59:58–10:00:00 (2 s,
    /// hour 18) and 10:00:00–10:00:03 (3 s, hour 19).
    /// </summary>
    internal static IEnumerable<SampleSegment> SplitSample(DateTime now, double seconds)
    {
        // Non-finite, non-positive or over-ten-second intervals yield nothing, so Observe records
        // nothing for them.
        if (!double.IsFinite(seconds) || seconds <= 0 || seconds > 10) yield break;
        var cursor = now.AddSeconds(-seconds);
        while (cursor < now)
        {
            var local = cursor.AddHours(9);
            // The next hour boundary on the shifted clock, converted back to UTC.
            var next = local.Date.AddHours(local.Hour + 1).AddHours(-9);
            var end = next < now ? next : now;
            yield return new(cursor, end, local.ToString("yyyy-MM-dd"), local.Hour, (end - cursor).TotalSeconds);
            cursor = end;
        }
    }

    /// <summary>
    /// Bucket 0 is below 30 fps and bucket 1 is below 60. Above that, bucket 2 is below the refresh
    /// rate and bucket 3 is at or above it; -1 means the refresh rate is unknown. For example, 100
    /// fps at 144 Hz gives 2, and 70 fps with no refresh rate gives -1.
    /// </summary>
    internal static int FpsBucketIndex(double fps, double? refreshHz) => fps < 30 ? 0 : fps < 60 ? 1 : refreshHz is null ? -1 : fps < refreshHz.Value ? 2 : 3;

    /// <summary>
    /// Folds one sampled interval into the counters under `_sync`. Each hour piece from SplitSample
    /// updates the counter for its day, game, runtime and hardware key, or creates a new one.
    /// </summary>
    internal void Observe(ForegroundWindowActivity f, CentralPaidGameRecommendationSnapshot game, ClientProcessListSnapshot h, double seconds, double frameSeconds, long frames, string status, DateTime now, double? monitorRefreshHz = null, double? ramUsagePercent = null)
    {
        static string Text(string value, int limit) => value.Length <= limit ? value : value[..limit];
        static double? MinMetric(double? before, double value, bool valid) => valid ? Math.Min(before ?? value, value) : before;
        static double? MaxMetric(double? before, double value, bool valid) => valid ? Math.Max(before ?? value, value) : before;
        var memoryBytes = (h.MemoryModules ?? []).Sum(m => m.CapacityBytes);
        if (memoryBytes <= 0 && _hardwareForTest is null) memoryBytes = ClientProcessSnapshotProvider.InstalledMemoryBytes;
        // Installed module capacity is preferred, then the installed-memory query, then the
        // snapshot total, rounded to whole GiB. For example, 17179869184 bytes becomes 16.
        var ramGb = (int)Math.Round((memoryBytes > 0 ? memoryBytes : h.TotalMemoryBytes) / 1073741824d);
        var displayModels = string.Join(", ", (h.Monitors ?? []).Select(m => $"{m.ResolutionWidth}x{m.ResolutionHeight}@{m.Frequency}"));
        double Metric(double value, double limit) => double.IsFinite(value) ? Math.Clamp(value, 0, limit) : 0;
        var process = Text(f.ProcessName, 120);
        var caption = Text(game.CaptionName, 256);
        var cpu = Text(h.CpuName, 180);
        var gpu = Text(h.GpuDeviceName, 180);
        displayModels = Text(displayModels, 80);
        var runtime = ResolveRuntime(f);
        // Out-of-range refresh rates and RAM percentages become null. They then count as
        // unmeasured and, for refresh, leave FPS buckets at -1.
        if (monitorRefreshHz is { } refresh && (!double.IsFinite(refresh) || refresh <= 1 || refresh > 1000)) monitorRefreshHz = null;
        if (ramUsagePercent is { } ramValue && (!double.IsFinite(ramValue) || ramValue is < 0 or > 100)) ramUsagePercent = null;
        // Sensor readings count only if the snapshot was captured less than 45 seconds before
        // `now`.
        var hardwareCurrent = DateTime.TryParse(h.CapturedAtUtc, out var hardwareAt) && now - hardwareAt.ToUniversalTime() < TimeSpan.FromSeconds(45);
        // FPS is used only while the trace is running normally with frames and a span of at most
        // ten seconds, capped at 4000 fps.
        var fpsTrusted = status == "no-present-events" && frames > 0 && frameSeconds > 0 && frameSeconds <= 10 && frames / frameSeconds <= 4000;
        long fpsSplitFrames = 0;
        double fpsMeasuredSeconds = 0;
        lock (_sync)
        {
            foreach (var chunk in SplitSample(now, seconds))
            {
                // Pieces that fall before the earliest retained day are skipped.
                if (DateOnly.ParseExact(chunk.Day, "yyyy-MM-dd") < GamePerformancePolicy.EarliestDay(now)) continue;
                var day = chunk.Day;
                // A change in any key part starts a separate counter, for example a new day,
                // runtime, display set or refresh rate.
                var key = string.Join("\n", day, game.RecommendationId, runtime.RuntimeId, process, cpu, gpu, ramGb, displayModels, monitorRefreshHz?.ToString(CultureInfo.InvariantCulture) ?? "");
                // A piece ending exactly on the next day's boundary is stamped one tick earlier,
                // so its timestamp stays inside its own day.
                var endAtUtc = chunk.EndAtUtc.AddHours(9).ToString("yyyy-MM-dd") == day ? chunk.EndAtUtc : chunk.EndAtUtc.AddTicks(-1);
                fpsMeasuredSeconds += chunk.Seconds;
                // Frames are split in proportion to cumulative time, so rounding never loses
                // frames. For 300 frames over 5 seconds split 2 + 3, the pieces get 120 and 180.
                var splitFrames = (long)Math.Round(frames * Math.Min(1, fpsMeasuredSeconds / seconds));
                var splitFpsFrames = splitFrames - fpsSplitFrames;
                fpsSplitFrames = splitFrames;
                var slice = frameSeconds * chunk.Seconds / seconds;
                var sliceFps = fpsTrusted && splitFpsFrames > 0 && slice > 0 && splitFpsFrames / slice <= 4000;
                var sensorSeconds = hardwareCurrent ? chunk.Seconds : 0.0;
                // A new counter gets a fresh id, 24 hourly slots, four FPS buckets and null
                // minimums and maximums.
                if (!_counters.TryGetValue(key, out var before))
                    before = new(Guid.NewGuid().ToString("N"), day, process, caption, cpu, gpu, ramGb, displayModels, 0, 0, 0, null, null, 0, 0, 0, 0, 0, endAtUtc.ToString("O"), status, runtime.RuntimeId, runtime.StartedAtUtc?.ToString("O") ?? "", 0, chunk.StartAtUtc.ToString("O"), null, null, null, null, null, null, null, null, 0, 0, new double[24], new double[4], 0, 0, 0, 0, null, null, monitorRefreshHz, new Dictionary<string, double>());
                // Keeps FpsSeconds from exceeding ActiveSeconds after this update. A slice that
                // would do so is treated as unmeasured.
                if (slice > before.ActiveSeconds + chunk.Seconds - before.FpsSeconds) sliceFps = false;
                var intervalFps = frameSeconds > 0 ? frames / frameSeconds : 0;
                // Arrays and the dictionary are copied, so a counter already handed out by
                // Snapshot does not change under its caller.
                var hours = (double[])(before.HourlyActiveSeconds ?? new double[24]).Clone();
                var buckets = (double[])(before.FpsBucketSeconds ?? new double[4]).Clone();
                var missingReasons = (before.FpsMissingReasonSeconds ?? new Dictionary<string, double>()).ToDictionary(p => p.Key, p => p.Value);
                hours[chunk.Hour] += chunk.Seconds;
                var bucket = sliceFps ? FpsBucketIndex(intervalFps, monitorRefreshHz) : -1;
                if (sliceFps && bucket >= 0) buckets[bucket] += chunk.Seconds;
                if (!sliceFps)
                {
                    // Any status other than the three named failures is recorded as
                    // `no-present-events`.
                    var reason = status is "permission-required" or "collector-unavailable" or "events-lost" ? status : "no-present-events";
                    missingReasons[reason] = missingReasons.GetValueOrDefault(reason) + chunk.Seconds;
                }
                // Temperatures count only with current hardware and a value in the range from just
                // above 0 to 150 °C.
                var cpuValid = hardwareCurrent && h.CpuTemperatureC is > 0 and <= 150;
                var gpuValid = hardwareCurrent && h.GpuCoreTemperatureC is > 0 and <= 150;
                // Sums are stored as value times seconds next to the matching measured seconds, so
                // averages can be derived by dividing one by the other.
                var after = before with
                {
                    ActiveSeconds = before.ActiveSeconds + chunk.Seconds,
                    FpsSeconds = before.FpsSeconds + (sliceFps ? slice : 0),
                    Frames = before.Frames + (sliceFps ? splitFpsFrames : 0),
                    MinFps = sliceFps ? Math.Min(before.MinFps ?? intervalFps, intervalFps) : before.MinFps,
                    MaxFps = sliceFps ? Math.Max(before.MaxFps ?? intervalFps, intervalFps) : before.MaxFps,
                    CpuPercentSeconds = before.CpuPercentSeconds + Metric(h.CpuUsagePercent, 100) * sensorSeconds,
                    GpuPercentSeconds = before.GpuPercentSeconds + Metric(h.GpuUsagePercent, 100) * sensorSeconds,
                    CpuTemperatureSeconds = before.CpuTemperatureSeconds + (cpuValid ? h.CpuTemperatureC * chunk.Seconds : 0),
                    GpuTemperatureSeconds = before.GpuTemperatureSeconds + (gpuValid ? h.GpuCoreTemperatureC * chunk.Seconds : 0),
                    CpuTemperatureMeasuredSeconds = before.CpuTemperatureMeasuredSeconds + (cpuValid ? chunk.Seconds : 0),
                    GpuTemperatureMeasuredSeconds = before.GpuTemperatureMeasuredSeconds + (gpuValid ? chunk.Seconds : 0),
                    RuntimeSeconds = Math.Max(0, (endAtUtc - (runtime.StartedAtUtc ?? now)).TotalSeconds),
                    CpuMinPercent = MinMetric(before.CpuMinPercent, h.CpuUsagePercent, hardwareCurrent && double.IsFinite(h.CpuUsagePercent)),
                    CpuMaxPercent = MaxMetric(before.CpuMaxPercent, h.CpuUsagePercent, hardwareCurrent && double.IsFinite(h.CpuUsagePercent)),
                    GpuMinPercent = MinMetric(before.GpuMinPercent, h.GpuUsagePercent, hardwareCurrent && double.IsFinite(h.GpuUsagePercent)),
                    GpuMaxPercent = MaxMetric(before.GpuMaxPercent, h.GpuUsagePercent, hardwareCurrent && double.IsFinite(h.GpuUsagePercent)),
                    CpuMinTemperatureC = MinMetric(before.CpuMinTemperatureC, h.CpuTemperatureC, cpuValid),
                    CpuMaxTemperatureC = MaxMetric(before.CpuMaxTemperatureC, h.CpuTemperatureC, cpuValid),
                    GpuMinTemperatureC = MinMetric(before.GpuMinTemperatureC, h.GpuCoreTemperatureC, gpuValid),
                    GpuMaxTemperatureC = MaxMetric(before.GpuMaxTemperatureC, h.GpuCoreTemperatureC, gpuValid),
                    SensorSeconds = before.SensorSeconds + sensorSeconds,
                    UpdatedAtUtc = endAtUtc.ToString("O"),
                    FpsStatus = sliceFps ? "measured" : status is "permission-required" or "collector-unavailable" or "events-lost" ? status : "no-present-events",
                    HourlyActiveSeconds = hours,
                    FpsBucketSeconds = buckets,
                    FpsSampleSeconds = before.FpsSampleSeconds + (sliceFps ? chunk.Seconds : 0),
                    FpsUnknownRefreshRateSeconds = before.FpsUnknownRefreshRateSeconds + (sliceFps && bucket < 0 ? chunk.Seconds : 0),
                    FpsMissingReasonSeconds = missingReasons,
                    RamMeasuredSeconds = before.RamMeasuredSeconds + (ramUsagePercent is null ? 0 : chunk.Seconds),
                    RamPercentSeconds = before.RamPercentSeconds + (ramUsagePercent ?? 0) * chunk.Seconds,
                    RamMinPercent = MinMetric(before.RamMinPercent, ramUsagePercent ?? 0, ramUsagePercent is not null),
                    RamMaxPercent = MaxMetric(before.RamMaxPercent, ramUsagePercent ?? 0, ramUsagePercent is not null)
                };
                _counters[key] = after;
            }
            // Beyond 64 counters, those with the oldest UpdatedAtUtc are removed.
            if (_counters.Count > 64) foreach (var key in _counters.OrderByDescending(p => p.Value.UpdatedAtUtc).Skip(64).Select(p => p.Key).ToArray()) _counters.Remove(key);
        }
    }

    /// <summary>
    /// Prunes expired counters and returns them all when there are four or fewer. Otherwise it
    /// returns the newest plus three rotating others. With six counters, the first call adds
    /// indices 1, 2 and 3, and the next adds 4, 5 and 1.
    /// </summary>
    internal IReadOnlyList<GamePerformanceCounter> Snapshot()
    {
        lock (_sync)
        {
            foreach (var key in _counters.Where(p => !GamePerformancePolicy.IsRetained(p.Value, DateTime.UtcNow)).Select(p => p.Key).ToArray()) _counters.Remove(key);
            var all = _counters.Values.OrderByDescending(c => c.UpdatedAtUtc).ToArray();
            if (all.Length <= 4) return all;
            var result = new List<GamePerformanceCounter> { all[0] };
            for (var i = 0; i < 3; i++) result.Add(all[1 + (_reportCursor++ % (all.Length - 1))]);
            return result.DistinctBy(c => c.Id).ToArray();
        }
    }

    /// <summary>
    /// Returns the cached identity unless `refresh` is set or the name changed. A process whose
    /// start time is unchanged keeps its entry.
    /// </summary>
    private (string ProcessName, string RuntimeId, DateTime? StartedAtUtc) ResolveRuntime(ForegroundWindowActivity f, bool refresh = false)
    {
        var cached = _runtimes.TryGetValue(f.ProcessId, out var state) && state.ProcessName == f.ProcessName;
        if (cached && !refresh) return state;
        DateTime? started = null;
        try
        {
            using var process = Process.GetProcessById(f.ProcessId);
            started = process.StartTime.ToUniversalTime();
        }
        catch { }
        if (cached && (started is null || started == state.StartedAtUtc)) return state;
        // With a known start time, the id is the first 16 bytes of a SHA-256 over the process id
        // and start time, so it stays stable for that process run. Without one, a random id is
        // used.
        var runtimeId = started is null ? Guid.NewGuid().ToString("N")
            : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{f.ProcessId}|{started.Value:O}")).AsSpan(0, 16).ToArray()).ToString("N");
        var computed = (f.ProcessName, runtimeId, started);
        // At 64 entries, one entry, the first the dictionary enumerates, is dropped before adding.
        if (_runtimes.Count >= 64) _runtimes.Remove(_runtimes.Keys.First());
        _runtimes[f.ProcessId] = computed;
        return computed;
    }

    /// <summary>
    /// One hour-bounded piece of a sampled interval: its UTC start and end, shifted day, shifted
    /// hour and length in seconds.
    /// </summary>
    internal readonly record struct SampleSegment(DateTime StartAtUtc, DateTime EndAtUtc, string Day, int Hour, double Seconds);
    /// <summary>
    /// Present count and the relative milliseconds of the first and last present for one payload
    /// key.
    /// </summary>
    private readonly record struct PresentWindow(long Count, double FirstMs, double LastMs);

    /// <summary>
    /// Cancelling `_stop` ends the Sample and LoadCatalog loops. Disposing the session makes the
    /// blocked Process call in Trace return.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        try { _trace?.Dispose(); } catch { }
    }
}
