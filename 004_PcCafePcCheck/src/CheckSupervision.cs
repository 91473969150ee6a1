/*
 * Watches a running PC check from a separate thread and ends the process when the check stalls,
 * overruns its time or ignores a cancel request. CheckSupervisor polls the cancel file and the
 * saved report off-thread, reads heartbeat counters, and feeds them every 250 ms into
 * CheckSupervision.Observe, which keeps timestamps between calls and returns a stop reason or
 * null. On a stop, a failed report is written within 1.5 seconds and the process exits with code
 * 4. CheckTemperature polls a hardware probe in the background and publishes the latest parsed
 * reading, while CheckVisualAssets loads the embedded logo and fonts and owns their unmanaged
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PcCafePcCheck;

/// <summary>
/// Keeps state across Observe calls, so each call must pass elapsed time from the same clock,
/// growing over time. Checks run in a fixed order: cancel timeout, total limit, terminal grace,
/// per-stage overrun, engine silence, UI silence. The first that trips wins.
/// </summary>
internal sealed class CheckSupervision
{
    internal static readonly TimeSpan EngineSilenceLimit = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan UiSilenceLimit = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan StageOverrun = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CancelLimit = TimeSpan.FromSeconds(15);

    private ElbeDex.PcCheckRequest _request;
    private readonly TimeSpan _totalLimit;
    /// <summary>
    /// Each holds the elapsed time when cancellation or a terminal report was first seen. Neither
    /// is ever reset.
    /// </summary>
    private TimeSpan? _cancelAt;
    private TimeSpan? _terminalAt;
    /// <summary>
    /// These start at zero, so silence and stage time count from the first observation.
    /// </summary>
    private TimeSpan _changedAt;
    private TimeSpan _stageAt;
    private TimeSpan _uiAt;
    private string _fingerprint;
    private string _stage;
    private long _heartbeat;
    private long _uiBeat;

    public CheckSupervision(ElbeDex.PcCheckRequest request)
    {
        _request = request;
        _totalLimit = ElbeDex.PcCheckPolicy.RunLimit(_request.Items, _request.Durations);
    }

    internal CheckStop Observe(TimeSpan elapsed, bool cancelled,
        ElbeDex.PcCheckReport report, long heartbeat = 0, long? uiBeat = null,
        string liveStage = null)
    {
        // ??= keeps the first sighting, so a later false does not clear it. For example, a cancel
        // first seen at 30 s stops the check at 45 s.
        if (cancelled) { _cancelAt ??= elapsed; }
        if (_cancelAt is { } cancelAt && elapsed - cancelAt >= CancelLimit)
        {
            return new CheckStop("cancelled", $"중단 요청 후 {CancelLimit.TotalSeconds:0}초 안에 종료되지 않아 자동 해제했습니다.");
        }
        if (elapsed >= _totalLimit)
        {
            return new CheckStop("failed", "설정한 최대 점검 시간을 초과하여 자동 해제했습니다.");
        }
        // A terminal report gets 10 s for the screen to close and skips the stage and silence
        // checks. For example, terminal at 100 s fails at 110 s.
        if (report?.Terminal == true)
        {
            _terminalAt ??= elapsed;
            return elapsed - _terminalAt >= TimeSpan.FromSeconds(10)
                ? new CheckStop("failed", "점검 완료 후 화면 종료가 지연되어 자동 해제했습니다.")
                : null;
        }

        // Serialising the steps makes any change in step content count as progress. A null report
        // gives null, which equals the initial fingerprint, so it never counts as progress.
        var fingerprint = report == null ? null : JsonSerializer.Serialize(report.Steps, ElbeDex.PcCheckPolicy.Json);
        if (fingerprint != _fingerprint) { _fingerprint = fingerprint; _changedAt = elapsed; }
        if (heartbeat != _heartbeat) { _heartbeat = heartbeat; _changedAt = elapsed; }
        // Without a UI beat, _uiAt is not advanced, and the UI silence check below is skipped.
        if (uiBeat is { } ui && ui != _uiBeat) { _uiBeat = ui; _uiAt = elapsed; }

        // A non-null liveStage wins, and an empty string means no stage. Null falls back to the
        // report's first running step.
        var stage = liveStage != null ? (liveStage.Length == 0 ? null : liveStage)
            : report?.Steps?.FirstOrDefault(s => s.Status == "running")?.Item;
        if (stage != _stage) { _stage = stage; _stageAt = elapsed; }
        if (_stage != null)
        {
            // Without request durations, 20/20/20 is used. With a 20-second limit, a stage fails
            // once it has run for more than 80 s, because the comparison is strict.
            var limit = (_request.Durations ?? new ElbeDex.PcCheckDurations(20, 20, 20)).For(_stage);
            if (elapsed - _stageAt > limit + StageOverrun)
            {
                return new CheckStop("failed", ElbeDex.PcCheckPolicy.Label(_stage) + " 항목의 제한 시간을 초과하여 자동 해제했습니다.");
            }
        }
        // Trips when neither the steps nor the heartbeat changed for 90 s.
        if (elapsed - _changedAt >= EngineSilenceLimit)
        {
            return new CheckStop("failed", $"{EngineSilenceLimit.TotalSeconds:0}초 동안 검사 진행 응답이 없어 자동 해제했습니다.");
        }
        if (uiBeat is not null && elapsed - _uiAt >= UiSilenceLimit)
        {
            return new CheckStop("failed", "점검 화면이 2분 동안 응답하지 않아 자동 해제했습니다.");
        }
        return null;
    }
}

/// <summary>
/// Owns the supervising thread. Dispose ends it normally, and otherwise Run exits the whole
/// process.
/// </summary>
internal sealed class CheckSupervisor : IDisposable
{
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _finished = new();

    internal CheckSupervisor(ElbeDex.PcCheckRequest request)
    {
        // A background thread does not keep the process alive, and the highest priority helps it
        // run while other threads are busy.
        _thread = new Thread(() => Run(request))
        {
            IsBackground = true,
            Name = "PC check independent supervisor",
            Priority = ThreadPriority.Highest,
        };
        _thread.Start();
    }

    private void Run(ElbeDex.PcCheckRequest request)
    {
        var supervision = new CheckSupervision(request);
        var sw = Stopwatch.StartNew();
        ElbeDex.PcCheckReport report = null;
        // At most one file poll is in flight. If a read hangs, the loop keeps observing with the
        // last data, so the silence limits still fire.
        System.Threading.Tasks.Task<(bool Cancelled, ElbeDex.PcCheckReport Report)> poll = null;
        var cancelled = false;
        // Wait returns true once Dispose sets the event, which ends the loop.
        while (!_finished.Wait(250))
        {
            if (poll == null)
            {
                poll = System.Threading.Tasks.Task.Run(() => (
                    File.Exists(ElbeDex.PcCheckRuntime.FileFor(request.RunId, ".cancel")),
                    ElbeDex.PcCheckRuntime.ReadSaved(request.RunId)));
            }
            if (poll.IsCompleted)
            {
                if (poll.IsCompletedSuccessfully)
                {
                    // The |= makes cancellation sticky, and a null read keeps the last good
                    // report.
                    cancelled |= poll.Result.Cancelled;
                    report = poll.Result.Report ?? report;
                }
                else
                {
                    // Reading Exception marks the fault as observed. Clearing poll then makes the
                    // next pass retry.
                    _ = poll.Exception;
                }
                poll = null;
            }
            var stop = supervision.Observe(sw.Elapsed, cancelled, report,
                CheckHeartbeat.Read(), CheckHeartbeat.ReadUi(), CheckHeartbeat.Stage);
            if (stop == null) { continue; }

            // Used only when no report was ever read, so there is still something to record.
            var recorded = report ?? new ElbeDex.PcCheckReport(
                request.RunId, "running", "점검 응답 없음", DateTime.UtcNow, null, null, 0, 480, null);
            // The with expression forces these fields whatever InterruptReport returns.
            var final = ElbeDex.PcCheckPolicy.InterruptReport(recorded,
                "failed", stop.Message, DateTime.UtcNow, "watchdog-stall") with
            {
                Status = "failed",
                Message = stop.Message,
                FailureCode = "watchdog-stall",
                CompletedAtUtc = DateTime.UtcNow,
            };
            PersistAndExit(() => ElbeDex.PcCheckRuntime.Write(final), () => Environment.Exit(4), TimeSpan.FromSeconds(1.5));
            return;
        }
    }

    /// <summary>
    /// Waits at most budget for persist. Because exit runs in finally, a hanging or throwing
    /// persist cannot prevent the exit.
    /// </summary>
    internal static void PersistAndExit(Action persist, Action exit, TimeSpan budget)
    {
        try { Task.Run(persist).Wait(budget); } catch { }
        finally { exit(); }
    }

    /// <summary>
    /// The event is disposed only if the thread ended within 3 s, because a running thread still
    /// waits on it.
    /// </summary>
    public void Dispose()
    {
        _finished.Set();
        if (_thread.Join(TimeSpan.FromSeconds(3))) { _finished.Dispose(); }
    }
}

/// <summary>Latest sensor reading. Null fields are explicitly unavailable.</summary>
internal sealed record CheckTemperatureReading(
    DateTime AtUtc, double? Cpu, double? Gpu, double? CpuClockMhz = null, double? CpuPowerW = null);

/// <summary>Polls the hardware probe during one check and exposes the latest reading.</summary>
internal sealed class CheckTemperature : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Uses a 15-second response timeout unless one is given.
    /// </summary>
    internal static PcCafeClient.HardwareProbeSession CreateSession(
        Func<string> resolve, TimeProvider time = null,
        TimeSpan? responseTimeout = null) => new(
            resolve, time, responseTimeout ?? TimeSpan.FromSeconds(15),
            ProcessPriorityClass.Normal, TimeSpan.FromSeconds(5));

    /// <summary>
    /// Written by the poll loop and read by Read through Volatile, with no lock.
    /// </summary>
    private CheckTemperatureReading _latest;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private readonly Action<string> _log;
    /// <summary>
    /// An int so that Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;

    internal CheckTemperature(Action<string> log = null,
        Func<string> resolve = null, TimeSpan? interval = null)
    {
        _log = log;
        // Polling starts at construction and repeats every 5 s by default.
        _loop = Task.Run(() => PollAsync(resolve, interval ?? TimeSpan.FromSeconds(5)));
    }

    /// <summary>Latest reading, or null when it predates the stage start or is older
    /// than 12 seconds (a killed poller must not report a frozen last sample).</summary>
    internal CheckTemperatureReading Read(DateTime stageStartedAtUtc)
    {
        var r = Volatile.Read(in _latest);
        // For example, a reading taken before the stage started, or one 13 s old, yields null.
        return r?.AtUtc >= stageStartedAtUtc && (DateTime.UtcNow - r.AtUtc).TotalSeconds <= 12 ? r : null;
    }

    /// <summary>
    /// Reads key=value lines with the invariant culture. Malformed lines and unknown keys are
    /// skipped, and a later valid duplicate overwrites an earlier one. Clock is kept only when
    /// finite and between 0 and 20000 MHz, and power only when between 0 and 2000 W.
    /// </summary>
    internal static CheckTemperatureReading Parse(string output, DateTime atUtc)
    {
        double? cpu = null, gpu = null, clock = null, power = null;
        foreach (var line in output.Split('\n'))
        {
            // Trim removes a trailing carriage return, and splitting into two parts keeps any
            // further '=' inside the value.
            var parts = line.Trim().Split('=', 2);
            if (parts.Length != 2 || !double.TryParse(parts[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) { continue; }
            if (parts[0] == "cpuTemperatureC") { cpu = CheckHistory.Temperature(v); }
            if (parts[0] == "gpuCoreTemperatureC") { gpu = CheckHistory.Temperature(v); }
            if (parts[0] == "cpuClockMhz" && double.IsFinite(v) && v > 0 && v < 20_000) { clock = v; }
            if (parts[0] == "cpuPowerW" && double.IsFinite(v) && v > 0 && v < 2_000) { power = v; }
        }
        return new CheckTemperatureReading(atUtc, cpu, gpu, clock, power);
    }

    private async Task PollAsync(Func<string> resolve, TimeSpan pollInterval)
    {
        // The probe folder sits beside the application folder, and the cache lives under local app
        // data. This is used only when no resolver is passed.
        var runtime = new PcCafeClient.HardwareProbeRuntime(
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "HardwareProbe")),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "hardware-probe-cache"));
        using var session = CreateSession(resolve ?? runtime.Resolve);
        // The state line is logged only when it changes, not on every poll.
        string previousState = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var started = Stopwatch.StartNew();
                try
                {
                    var output = session.Capture(_stop.Token);
                    // Prevents publishing a sample after Dispose has cancelled mid-capture.
                    if (_stop.IsCancellationRequested) { break; }
                    var latest = Parse(output ?? "", DateTime.UtcNow);
                    Volatile.Write(ref _latest, latest);
                    var state = output == null ? "capture-unavailable: " + session.LastFailure
                        : latest.Cpu == null ? "cpu-temperature-unavailable (sensor/driver/access)" : "cpu-temperature-available";
                    if (state != previousState)
                    {
                        previousState = state;
                        try { _log?.Invoke($"hardware sensors: {state}; cpu={latest.Cpu?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}; clockMHz={latest.CpuClockMhz?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}; powerW={latest.CpuPowerW?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}"); }
                        catch { }
                    }
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // Any other failure publishes a fresh reading with every field null, so
                    // readers see explicit unavailability instead of the old sample.
                    Volatile.Write(ref _latest, new CheckTemperatureReading(DateTime.UtcNow, null, null));
                }
                // The interval is measured from the start of the capture. For example, a 3-second
                // capture waits 2 s more, and a capture longer than the interval starts the next
                // one immediately.
                var remaining = pollInterval - started.Elapsed;
                // Cancellation during the delay throws and is caught by the outer handler.
                if (remaining > TimeSpan.Zero) { await Task.Delay(remaining, _stop.Token); }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        // The token source is disposed only after the loop ends, because the loop still reads its
        // token.
        _stop.Cancel();
        // Teardown does not wait for the in-flight capture.
        _ = _loop.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// Returns the loop task so callers can await the end of polling.
    /// </summary>
    public ValueTask DisposeAsync() { Dispose(); return new ValueTask(_loop); }
}

/// <summary>Logo, logo colour matrix and fonts of the check screen.</summary>
internal sealed class CheckVisualAssets : IDisposable
{
    internal readonly Bitmap Logo;
    internal FontFamily Sans { get; }
    internal FontFamily Mono { get; }
    /// <summary>
    /// Fonts are cached per size, weight and face, and mono fonts are always bold. The cached fonts
    /// are disposed with the assets.
    /// </summary>
    internal Font TextFont(float size, bool bold, bool mono)
        => _textFonts.TryGetValue((size, bold, mono), out var f) ? f
            : _textFonts[(size, bold, mono)] = new Font(mono ? Mono : Sans, size,
                (bold || mono) ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    private readonly PrivateFontCollection _fonts = new();
    /// <summary>
    /// These memory blocks back the private fonts and must stay valid while the collection is in
    /// use.
    /// </summary>
    private readonly List<nint> _fontMemory = new();
    private readonly Dictionary<(float, bool, bool), Font> _textFonts = new();
    internal readonly ImageAttributes LogoColors = new();

    internal CheckVisualAssets()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using (var stream = assembly.GetManifestResourceStream("PcCheck.Logo")!)
        using (var source = Image.FromStream(stream))
        {
            Logo = new Bitmap(source);
        }
        LogoColors.SetColorMatrix(new ColorMatrix(new[]
        {
            new[] { 0f, -1.23f, -1.05f, 0f, 0f },
            new[] { 0f, 1.23f, 1.05f, 0f, 0f },
            new[] { 0f, 0f, 0f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { .96f, 1.01f, 1f, 0f, 1f }
        }));
        foreach (var weight in new[] { "Regular", "Bold" })
        {
            using var stream = assembly.GetManifestResourceStream("PcCheck.Font." + weight)!;
            // The checked cast throws for a stream too large for an array instead of truncating
            // its length.
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            // AddMemoryFont reads from this memory, so it is freed only in Dispose.
            var memory = Marshal.AllocHGlobal(bytes.Length);
            _fontMemory.Add(memory);
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            _fonts.AddMemoryFont(memory, bytes.Length);
        }
        // Falls back to an installed family if the private collection loaded none.
        Sans = _fonts.Families.FirstOrDefault() ?? new FontFamily("Malgun Gothic");
        // Mono's GDI+ (libgdiplus 6.1 with Pango) draws the fonts of a private collection as empty
        // boxes; there the installed copy of the same family (Debian's fonts-nanum) is drawn instead.
        if (Type.GetType("Mono.Runtime") is not null)
        {
            // If no installed copy exists, the ArgumentException leaves the private family in
            // place.
            try { Sans = new FontFamily(Sans.Name); }
            catch (ArgumentException) { }
        }
        Mono = new FontFamily("Consolas");
    }

    /// <summary>
    /// Cached fonts are disposed before their families and the collection. The font memory is freed
    /// last, after the collection that used it.
    /// </summary>
    public void Dispose()
    {
        foreach (var textFont in _textFonts.Values) { textFont.Dispose(); }
        Logo.Dispose();
        LogoColors.Dispose();
        Sans.Dispose();
        Mono.Dispose();
        _fonts.Dispose();
        foreach (var memory in _fontMemory) { Marshal.FreeHGlobal(memory); }
    }
}

/// <summary>One logical processor with its group, number and efficiency class.</summary>
internal readonly record struct LogicalProcessor(ushort Group, byte Number, byte EfficiencyClass);
