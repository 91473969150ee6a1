/*
 * Runs a timed, self-checking CPU load test and turns the outcome into a PcCheckStep. RunAsync
 * starts one long-running task per worker. Each task builds its own CpuKernel, cycles through the
 * kernels listed in Modes, records every attempt in a shared CpuCoverage and counts failed checks.
 * While the workers run, the awaiting loop samples load and reports progress about every 500 ms.
 * Once the linked token has stopped every worker, the error count, the coverage and Judge's load
 * verdict choose failed, warning or passed. DiagnosticTests routes a check item name to this test
 * or to the others.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using ElbeDex;

namespace PcCafePcCheck;

internal static class CpuStress
{
    internal static async Task<PcCheckStep> RunAsync(
        TimeSpan duration,
        Action<PcCheckStep> progress,
        CancellationToken ct,
        int? workerLimit = null)
    {
        var processors = CpuTopology.Logical();
        // With no limit there is one worker per logical processor and each is pinned to its own
        // processor; an explicit limit turns pinning off.
        var workers = workerLimit ?? processors.Count;
        if (workers < 1 || duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));
        var pin = workerLimit is null;
        var scheduling = CpuScheduling.Current;
        var coverage = new CpuCoverage(workers, Modes.Length);
        long errors = 0;
        string? firstError = null;
        var bound = new bool[workers];
        // One linked source lets the caller's token, the duration timer and a failing worker each
        // stop every worker.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var process = Process.GetCurrentProcess();
        var cpuAt = process.TotalProcessorTime;
        // The window given to the load monitor is a tenth of the duration, clamped to 1–5 s: 20 s
        // gives 2 s, 120 s gives 5 s.
        var load = new CpuLoadMonitor(TimeSpan.FromSeconds(
            Math.Clamp(duration.TotalSeconds / 10, 1, 5)));
        var watch = Stopwatch.StartNew();
        TimeSpan? steadyCpuAt = null;
        TimeSpan? steadyAt = null;

        // Share of all processors used by this process since the start. For example, 20
        // CPU-seconds over 5 wall seconds on 8 processors is 20 / 5 / 8 × 100 = 50%. The 0.001
        // floor avoids dividing by zero right after the start.
        double ProcessShare() => Math.Clamp(
            (process.TotalProcessorTime - cpuAt).TotalSeconds
                / Math.Max(0.001, watch.Elapsed.TotalSeconds)
                / processors.Count * 100, 0, 100);

        // Same share, but counted only from the moment Progress saw the load monitor report a
        // steady start. It stays null until that moment is recorded and more than a second has
        // passed since.
        double? SteadyProcessShare()
        {
            if (steadyCpuAt is not { } cpu || steadyAt is not { } at) return null;
            var elapsed = watch.Elapsed - at;
            return elapsed <= TimeSpan.FromSeconds(1)
                ? null
                : Math.Clamp((process.TotalProcessorTime - cpu).TotalSeconds
                    / elapsed.TotalSeconds / processors.Count * 100, 0, 100);
        }

        int PinnedWorkers() => Enumerable.Range(0, workers).Count(
            i => Volatile.Read(ref bound[i]));

        // SetCount fills the list with 14 default entries that the span then overwrites, so common
        // must equal the number of slot writes below. Fewer writes would leave default entries in
        // the output, and more would run past the span. Optional metrics are appended after the
        // fixed ones.
        PcCheckMetric[] Metrics()
        {
            var totals = coverage.Totals();
            const int common = 14;
            List<PcCheckMetric> metrics = new(common);
            CollectionsMarshal.SetCount(metrics, common);
            Span<PcCheckMetric> slots = CollectionsMarshal.AsSpan(metrics);
            int i = 0;
            slots[i++] = new("검증 횟수", totals.Sum(), "회");
            slots[i++] = new("연산 오류", Interlocked.Read(ref errors), "건");
            slots[i++] = new("실행 시간", watch.Elapsed.TotalSeconds, "초");
            slots[i++] = new("설정 시간", duration.TotalSeconds, "초");
            slots[i++] = new("검증 스레드", workers, "개");
            slots[i++] = new("전체 방식 완료 스레드", coverage.CompletedWorkers, "개");
            // These indexes follow the order of Modes and of CpuKernel.Run.
            slots[i++] = new("정수 검증", totals[0], "회");
            slots[i++] = new("SIMD 검증", totals[1], "회");
            slots[i++] = new("행렬 검증", totals[2], "회");
            slots[i++] = new("해시 검증", totals[3], "회");
            slots[i++] = new("FFT 검증", totals[4], "회");
            slots[i++] = new("논리 프로세서", processors.Count, "개");
            slots[i++] = new("코어 고정 스레드", PinnedWorkers(), "개");
            slots[i] = new("점검 프로그램 CPU 점유", SteadyProcessShare() ?? ProcessShare(), "%");
            if (load.Current is { } whole) metrics.Add(new("CPU 사용률", whole, "%"));
            if (load.SteadyAverage is { } steadyWhole)
                metrics.Add(new("평균 CPU 사용률", steadyWhole, "%"));
            if (load.SteadyMinimum is { } steadyMinimum)
                metrics.Add(new("최저 코어 사용률", steadyMinimum, "%"));
            if (scheduling.EfficientProcessors > 0)
            {
                metrics.Add(new("성능 코어 스레드", scheduling.PerformanceProcessors, "개"));
                metrics.Add(new("효율 코어 스레드", scheduling.EfficientProcessors, "개"));
            }
            if (scheduling.InheritedLogical != processors.Count)
                metrics.Add(new("시작 시 허용 프로세서", scheduling.InheritedLogical, "개"));
            if (scheduling.JobCpuCapPercent is { } cap)
                metrics.Add(new("상위 프로그램 CPU 제한", cap, "%"));
            return metrics.ToArray();
        }

        // Pins the thread when pinning is on. If pinning is off or fails, the thread instead asks
        // for power throttling to be disabled.
        void RunWorker(int index)
        {
            if (pin && CpuScheduling.PinCurrentThread(processors[index]))
                Volatile.Write(ref bound[index], true);
            else
                CpuScheduling.DisableThreadPowerThrottling();
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            try
            {
                var kernel = new CpuKernel();
                // Workers start on staggered kernels: with five modes, worker 7 starts at mode 2
                // (matrix), so different kernels run at the same time.
                var mode = index % Modes.Length;
                while (!stop.Token.IsCancellationRequested)
                {
                    if (!kernel.Run(mode, stop.Token))
                    {
                        Interlocked.Increment(ref errors);
                        // Only the first failure stores its message; later failures only raise the
                        // error count.
                        Interlocked.CompareExchange(
                            ref firstError,
                            $"첫 오류: {Worker(index)}, {Modes[mode]}",
                            null);
                    }
                    // This runs even after a failed check, so coverage counts attempts, not
                    // passes.
                    coverage.Record(index, mode);
                    mode = (mode + 1) % Modes.Length;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch
            {
                // Any other exception stops every worker before it is rethrown, and it then
                // surfaces through the awaited WhenAll.
                stop.Cancel();
                throw;
            }
        }

        // The first sample in which the monitor reports a steady start fixes the baseline for
        // SteadyProcessShare. Percent is capped at 99, so 100 appears only in the final step; 15 s
        // into a 20 s run gives 75.
        void Progress()
        {
            load.Sample();
            if (steadyAt is null && !double.IsNaN(load.SteadyStart))
            {
                steadyCpuAt = process.TotalProcessorTime;
                steadyAt = watch.Elapsed;
            }
            var suffix = firstError is null ? "" : " · " + firstError;
            progress(new(
                "cpu", "running",
                $"{workers}개 스레드 · 정수 / SIMD / 행렬 / SHA-256 / FFT{suffix}",
                Math.Min(99, (int)(watch.Elapsed / duration * 100)),
                Metrics()));
        }

        // Pinned workers are named by the processor they were bound to. The group prefix appears
        // only when some processor lies outside group 0.
        string Worker(int index) => !Volatile.Read(ref bound[index])
            ? $"스레드 {index + 1}"
            : processors.Any(p => p.Group > 0)
            ? $"논리 프로세서 {processors[index].Group}:{processors[index].Number}"
            : $"논리 프로세서 {processors[index].Number}";
        var threads = new List<Task>();
        try
        {
            // The timer starts before the workers do, so thread start-up counts against the
            // duration.
            stop.CancelAfter(duration);
            for (var i = 0; i < workers; i++)
            {
                var index = i;
                // LongRunning asks the default scheduler for a dedicated thread instead of a pool
                // thread. CancellationToken.None means every task runs RunWorker even if stop is
                // already cancelled.
                threads.Add(Task.Factory.StartNew(
                    () => RunWorker(index),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default));
            }
            var all = Task.WhenAll(threads);
            while (!all.IsCompleted)
            {
                Progress();
                // The delay has no token, so the loop wakes every 500 ms or as soon as all workers
                // have ended.
                await Task.WhenAny(all, Task.Delay(500, CancellationToken.None))
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Cancelling again covers an exit by exception. The wait keeps any worker from
            // outliving the call, and the inner finally sends a last progress report even when a
            // worker threw.
            stop.Cancel();
            try
            {
                await Task.WhenAll(threads).ConfigureAwait(false);
            }
            finally
            {
                Progress();
            }
        }
        // Caller cancellation becomes an exception only after cleanup; a plain timeout falls
        // through to grading.
        ct.ThrowIfCancellationRequested();

        var complete = coverage.CompletedWorkers == workers;
        var metrics = Metrics();
        // The last argument is the fraction of processors that were given a worker; for example, 4
        // workers on 8 processors is 0.5.
        var verdict = Judge(duration, pin, load.SteadyAverage, load.SteadyMinimum,
            load.SteadySeconds, SteadyProcessShare(), ProcessShare(),
            (double)workers / processors.Count);
        var message = $"{coverage.CompletedWorkers}/{workers}개 스레드 5종 검증 완료";
        if (load.SteadyAverage is { } whole)
            message += $" · 평균 CPU 사용률 {whole:0}% (최저 코어 {load.SteadyMinimum:0}%)";
        else if (pin)
            message += " · 시스템 CPU 사용률 측정 불가";
        if (pin && PinnedWorkers() < workers)
            message += $" · 코어 고정 실패 {workers - PinnedWorkers()}개";
        if (firstError is not null) message += " · " + firstError;
        if (verdict.Shortfall is { } shortfall)
        {
            var limits = string.Join(", ", scheduling.Limits());
            message += $" · CPU 부하가 기준에 못 미쳤습니다({shortfall})" +
                (limits.Length > 0 ? " · 원인 후보: " + limits : "") +
                ". 다른 프로그램·전원 설정을 확인해 재검사해 주세요.";
        }
        // Any failed check means failed. Otherwise, passed needs every worker to have run all five
        // modes and Judge not to flag low load; anything else is a warning.
        return new PcCheckStep(
            "cpu",
            errors > 0 ? "failed" : complete && !verdict.LowLoad ? "passed" : "warning",
            message,
            100,
            metrics);
    }

    /// <summary>
    /// Order is binding: CpuKernel.Run and Metrics use these positions as mode numbers, and the
    /// length is the modulus the workers cycle through.
    /// </summary>
    internal static readonly string[] Modes =
    [
        "정수·비트", "SIMD 부동소수", "행렬 곱", "SHA-256", "FFT 왕복"
    ];

    /// <summary>
    /// LowLoad drives the warning status, and Measured tells whether whole-machine utilization was
    /// actually judged. Shortfall holds the missed targets for the message.
    /// </summary>
    internal readonly record struct LoadVerdict(bool LowLoad, bool Measured, string? Shortfall);

    // Whether the measured whole-machine utilization genuinely reached the targets.
    // Pinned runs gate on the steady interval — the average must clear 90% and no single core
    // may fall below 50% — and additionally on this test's own 70% share. For unpinned runs,
    // or runs too short to take a steady reading, the fallback is the weaker
    // (75% × share) process target — "did this test run" rather than "did it hold the machine"
    // — and the verdict says plainly that system utilization was never measured.
    internal static LoadVerdict Judge(
        TimeSpan duration,
        bool wholeMachine,
        double? steadyAverage,
        double? steadyMinimum,
        double steadySeconds,
        double? steadyProcessShare,
        double processShare,
        double workerShare)
    {
        // Runs shorter than 30 s are never judged: they count as neither low nor measured.
        if (duration.TotalSeconds < 30)
            return new(false, false, null);
        // The steady interval must last at least min(20 s, half the duration): a 30 s run needs 15
        // s, and a 60 s run needs 20 s.
        if (wholeMachine && steadyAverage is not null && steadyMinimum is not null
            && steadySeconds >= Math.Min(20, duration.TotalSeconds / 2))
        {
            List<string> missed = [];
            if (steadyAverage < TargetAveragePercent)
                missed.Add($"시스템 평균 {steadyAverage:0}% < {TargetAveragePercent:0}%");
            if (steadyMinimum < TargetCorePercent)
                missed.Add($"최저 코어 {steadyMinimum:0}% < {TargetCorePercent:0}%");
            if ((steadyProcessShare ?? processShare) < TargetProcessPercent)
                missed.Add($"점검 프로그램 몫 {steadyProcessShare ?? processShare:0}% < {TargetProcessPercent:0}%");
            return new(missed.Count > 0, true,
                missed.Count > 0 ? string.Join(", ", missed) : null);
        }
        // The fallback floor scales with workers per processor: 4 workers on 8 processors need a
        // 37.5% share.
        var share = steadyProcessShare ?? processShare;
        var floor = 75 * workerShare;
        return share >= floor
            ? new(false, false, null)
            : new(true, false, $"점검 프로그램 CPU 점유 {share:0}% < {floor:0}%, 시스템 측정 불가");
    }

    internal const double TargetAveragePercent = 90;
    internal const double TargetCorePercent = 50;
    internal const double TargetProcessPercent = 70;
}

/// <summary>
/// Runs five kernels whose answers are known in advance, so a wrong result shows up as a false
/// return. Integer, Matrix and the FFT write into instance state, and each worker builds its own
/// instance.
/// </summary>
internal sealed class CpuKernel
{
    private uint _seed = 0x91E10DA5;
    private readonly double[] _a = new double[32768];
    private readonly double[] _b = new double[32768];
    private readonly double[] _left = new double[48 * 48];
    private readonly double[] _right = new double[48 * 48];
    private readonly double[] _product = new double[48 * 48];
    private readonly byte[] _hashInput = Enumerable.Repeat((byte)'a', 1_000_000).ToArray();
    /// <summary>
    /// This value is exact: every product is an integer and the total stays far below 2^53, so the
    /// SIMD sum in any lane order must equal it bit for bit.
    /// </summary>
    private readonly double _dotExpected;
    private readonly FftStress _fft = new();
    private static readonly byte[] HashExpected = Convert.FromHexString(
        "cdc76e5c9914fb9281a1c7e284d73e67f1809a48a497200e046d39ccc7112cd0");

    internal CpuKernel()
    {
        for (var i = 0; i < _a.Length; i++)
        {
            _a[i] = i % 251 - 125;
            _b[i] = i % 127 - 63;
            _dotExpected += _a[i] * _b[i];
        }
        for (var r = 0; r < 48; r++)
            for (var c = 0; c < 48; c++)
            {
                _left[r * 48 + c] = (r + 1) * (c + 1);
                _right[r * 48 + c] = (r + 1) * (c + 1);
            }
    }

    /// <summary>
    /// Mode numbers follow Modes. Each kernel returns false on a wrong result and throws
    /// OperationCanceledException when cancelled.
    /// </summary>
    internal bool Run(int mode, CancellationToken ct) => mode switch
    {
        0 => Integer(ct),
        1 => VectorDot(ct),
        2 => Matrix(ct),
        3 => Hash(ct),
        4 => _fft.Run(ct),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Each call seeds from a fresh counter value and runs 131,072 rounds of multiply, add and
    /// rotate left. It then undoes them: rotate right, subtract the increment, and multiply by
    /// 4276115653, the inverse of 1664525 modulo 2^32. Any arithmetic slip leaves a value that
    /// differs from the seed.
    /// </summary>
    private bool Integer(CancellationToken ct)
    {
        var expected = ++_seed;
        var value = expected;
        for (var i = 0; i < 131_072; i++)
        {
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            value = uint.RotateLeft(value * 1664525U + 1013904223U, 13);
        }
        for (var i = 0; i < 131_072; i++)
        {
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            value = (uint.RotateRight(value, 13) - 1013904223U) * 4276115653U;
        }
        return value == expected;
    }

    private bool VectorDot(CancellationToken ct)
    {
        for (var pass = 0; pass < 32; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var acc = Vector<double>.Zero;
            for (var i = 0; i < _a.Length; i += Vector<double>.Count)
                acc += new Vector<double>(_a, i) * new Vector<double>(_b, i);
            var sum = Vector.Sum(acc);
            if (!double.IsFinite(sum) || sum != _dotExpected)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Both matrices hold (r+1)(c+1), so each product entry is (r+1)(c+1) times the sum of k² for k
    /// = 1..48, which is 48·49·97/6 = 38024. All of these values are exact integers in double.
    /// </summary>
    private bool Matrix(CancellationToken ct)
    {
        for (var r = 0; r < 48; r++)
        {
            ct.ThrowIfCancellationRequested();
            for (var c = 0; c < 48; c++)
            {
                double sum = 0;
                for (var i = 0; i < 48; i++)
                    sum += _left[r * 48 + i] * _right[i * 48 + c];
                _product[r * 48 + c] = sum;
            }
        }
        for (var r = 0; r < 48; r++)
            for (var c = 0; c < 48; c++)
                if (_product[r * 48 + c] != (r + 1) * (c + 1) * 38024)
                    return false;
        return true;
    }

    /// <summary>
    /// Hashes the fixed one-million-byte input and compares the result with HashExpected;
    /// cancellation is checked only at the start.
    /// </summary>
    private bool Hash(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Span<byte> hash = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(_hashInput, hash);
        return hash.SequenceEqual(HashExpected);
    }
}

/// <summary>
/// Runs one check by item name. Missing request durations default to new(20, 20, 20) before For
/// picks this item's value. The memory test is moved onto the pool with Task.Run, and unknown items
/// throw.
/// </summary>
internal static class DiagnosticTests
{
    internal static async Task<PcCheckStep> RunAsync(
        string item,
        PcCheckRequest request,
        Action<PcCheckStep> progress,
        CancellationToken ct,
        ISpeedtestRunner? speedtest = null) => item switch
    {
        "cpu" => await CpuStress.RunAsync((request.Durations ?? new(20, 20, 20)).For(item), progress, ct),
        "memory" => await Task.Run(() =>
            MemoryStress.Run((request.Durations ?? new(20, 20, 20)).For(item), progress, ct), ct),
        "gpu" => await GpuWorker.RunAsync((request.Durations ?? new(20, 20, 20)).For(item), progress, ct),
        "internal-network" => await NetworkProbe.RunAsync(
            item, request.InternalTarget, progress, ct),
        "external-network" => await SpeedtestProbe.RunAsync(progress, ct, speedtest),
        _ => throw new InvalidOperationException("지원하지 않는 항목")
    };
}
