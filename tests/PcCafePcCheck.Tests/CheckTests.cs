/*
 * Tests the PC check parts: memory pattern fill and verify, CPU stress kernels with worker
 * coverage and load judgement, sample history with compaction, supervision of stalled or overlong
 * items, and parsing of GPU worker and hardware probe output. Memory errors are tallied in a
 * shared MemoryErrors object. The other checks return PcCheckStep or report records, and the tests
 * read metrics from them by label. Small arrays and fixed durations keep each rule traceable by
 * number.
 */
using System.Numerics;
using ElbeDex;
using PcCafePcCheck;
using Xunit;

namespace PcCafePcCheck.Tests;

public class MemoryPatternTests
{
    [Fact]
    public void FillThenVerifyFindsOnlyTheFlippedBit()
    {
        var words = new uint[4096];
        var errors = new MemoryErrors();
        for (var pattern = 0; pattern < MemoryPatterns.Names.Length; pattern++)
        {
            MemoryPatterns.Fill(words, 100, pattern, 3, CancellationToken.None);
            MemoryPatterns.Verify(words, 100, pattern, 3, false, true, false, errors, CancellationToken.None);
            // The rewrite left the complement, which the inverted reverse pass accepts.
            MemoryPatterns.Verify(words, 100, pattern, 3, true, false, true, errors, CancellationToken.None);
        }
        Assert.Equal(0, errors.Count);
        // Each pattern is verified twice over 4096 four-byte words, so VerifiedBytes = patterns ×
        // 2 × 16,384.
        Assert.Equal(MemoryPatterns.Names.Length * 2 * 4096 * 4L, errors.VerifiedBytes);

        MemoryPatterns.Fill(words, 100, 2, 0, CancellationToken.None);
        // Flipping one bit must give exactly one error, whose Actual differs from Expected by that
        // bit alone.
        words[7] ^= 1 << 5;
        MemoryPatterns.Verify(words, 100, 2, 0, false, false, false, errors, CancellationToken.None);
        Assert.Equal(1, errors.Count);
        // The flipped word is index 7 past a base of 100, so the reported byte is (100 + 7) × 4 =
        // 428.
        Assert.Equal(107UL * 4, errors.FirstByte);
        Assert.Equal(errors.Expected ^ (1u << 5), errors.Actual);
    }

    [Fact]
    public void BlockMoveMatchesVerifyMoved()
    {
        var words = new uint[8192];
        var errors = new MemoryErrors();
        MemoryPatterns.Fill(words, 0, (int)MemoryPattern.Move, 1, CancellationToken.None);
        MemoryPatterns.Move(words, 1024, CancellationToken.None);
        MemoryPatterns.VerifyMoved(words, 0, 1, 1024, errors, CancellationToken.None);
        Assert.Equal(0, errors.Count);

        // A second Move shifts the data again, so it no longer matches the layout expected after
        // one move, and all 8192 words are reported.
        MemoryPatterns.Move(words, 1024, CancellationToken.None);
        MemoryPatterns.VerifyMoved(words, 0, 1, 1024, errors, CancellationToken.None);
        Assert.Equal(8192, errors.Count);
    }
}

public class CpuCheckTests
{
    [Fact]
    public void FftRoundTripPassesAndCorruptionIsCaught()
    {
        // Run must pass on its own. Matches then shows the tolerance: a difference of 1e-12 is
        // accepted, while 1e-6 and NaN are not.
        Assert.True(new FftStress().Run(CancellationToken.None));
        Complex[] original = [new(0.25, -0.5), new(0.1, 0.2)];
        Assert.True(FftStress.Matches(original, [new(0.25, -0.5), new(0.1, 0.2 + 1e-12)]));
        Assert.False(FftStress.Matches(original, [new(0.25, -0.5), new(0.1, 0.2 + 1e-6)]));
        Assert.False(FftStress.Matches(original, [new(double.NaN, -0.5), new(0.1, 0.2)]));
    }

    [Fact]
    public void EveryKernelModeVerifies()
    {
        var kernel = new CpuKernel();
        for (var mode = 0; mode < CpuStress.Modes.Length; mode++)
            Assert.True(kernel.Run(mode, CancellationToken.None), CpuStress.Modes[mode]);
        // A mode index equal to Modes.Length is past the last mode and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => kernel.Run(CpuStress.Modes.Length, CancellationToken.None));
    }

    [Fact]
    public void CoverageCountsOnlyWorkersThatRanEveryMode()
    {
        // Two workers and five modes are set up. Worker 0 records all five modes and worker 1
        // records only mode 0. That makes one complete worker, and mode 0's total is 2.
        var coverage = new CpuCoverage(2, 5);
        for (var mode = 0; mode < 5; mode++) coverage.Record(0, mode);
        coverage.Record(1, 0);
        Assert.Equal(1, coverage.CompletedWorkers);
        Assert.Equal(new long[] { 2, 1, 1, 1, 1 }, coverage.Totals());
    }

    [Fact]
    public async Task ShortCpuRunPassesWithEveryWorkerComplete()
    {
        var steps = new List<PcCheckStep>();
        // A two-second run is limited to two workers. Both must finish every mode with no
        // computation errors, and progress steps must arrive through the callback.
        var step = await CpuStress.RunAsync(TimeSpan.FromSeconds(2), steps.Add, CancellationToken.None, workerLimit: 2);
        Assert.Equal("passed", step.Status);
        Assert.Equal(0, step.Metrics!.Single(m => m.Label == "연산 오류").Value);
        Assert.Equal(2, step.Metrics!.Single(m => m.Label == "전체 방식 완료 스레드").Value);
        Assert.NotEmpty(steps);
    }

    [Fact]
    public void LoadJudgementNamesEveryMissedTarget()
    {
        // A 29 s run is not flagged as low load, even with low readings.
        Assert.False(CpuStress.Judge(TimeSpan.FromSeconds(29), true, 10, 5, 20, 10, 10, 1).LowLoad);
        // Pinned run: the 85% system average and the 40% lowest core are named as shortfalls,
        // while the process share is not named.
        var pinned = CpuStress.Judge(TimeSpan.FromSeconds(60), true, 85, 40, 30, 80, 80, 1);
        Assert.True(pinned is { LowLoad: true, Measured: true });
        Assert.Contains("시스템 평균 85%", pinned.Shortfall);
        Assert.Contains("최저 코어 40%", pinned.Shortfall);
        Assert.DoesNotContain("점검 프로그램 몫", pinned.Shortfall);
        // Unpinned: only the scaled process share counts (75% × 0.5 = 37.5%).
        Assert.False(CpuStress.Judge(TimeSpan.FromSeconds(60), false, null, null, 0, null, 40, 0.5).LowLoad);
        Assert.True(CpuStress.Judge(TimeSpan.FromSeconds(60), false, null, null, 0, null, 30, 0.5).LowLoad);
    }
}

public class CheckHistoryTests
{
    [Fact]
    public void RecordKeepsPeaksDropsInvalidReadingsAndDoesNotDuplicate()
    {
        var history = new CheckHistory();
        var step = new PcCheckStep("cpu", "running", "", 10, [new PcCheckMetric("CPU 사용률", 97, "%")]);
        // The GPU reading of 200 produces no GPU temperature, so the invalid value is dropped. The
        // clock of 4200 is kept.
        var first = history.Record(step, 0, 70, 200, 4200, 65);
        // The second sample gives no clock, so the clock metric disappears. The CPU peak stays at
        // 70, the GPU peak becomes 55, and the GPU gap flag marks that the previous sample had no
        // GPU reading.
        var second = history.Record(first, 6, 60, 55);
        double? Metric(PcCheckStep s, string label) => s.Metrics!.SingleOrDefault(m => m.Label == label)?.Value;
        Assert.Null(Metric(first, "GPU 온도"));
        Assert.Equal(4200, Metric(first, "CPU 클럭"));
        Assert.Equal(60, Metric(second, "CPU 온도"));
        Assert.Equal(70, Metric(second, "CPU 최고 온도"));
        Assert.Equal(55, Metric(second, "GPU 최고 온도"));
        Assert.Null(Metric(second, "CPU 클럭"));
        Assert.Equal(2, second.Samples!.Length);
        Assert.True(second.Samples[1].GpuGapBefore);
        Assert.Equal(97, second.Samples[1].Value);
    }

    [Fact]
    public void CompactionKeepsTheExtremes()
    {
        var history = new CheckHistory();
        var step = new PcCheckStep("memory", "running", "", 0);
        PcCheckStep last = step;
        for (var i = 0; i <= CheckHistory.MaximumSamples; i++)
            last = history.Record(step, i * 5, i == 101 ? 99 : 50, 40);
        Assert.True(last.Samples!.Length <= CheckHistory.MaximumSamples / 2 + 9);
        Assert.Contains(last.Samples, s => s.CpuTemperatureC == 99);
        Assert.Equal(CheckHistory.MaximumSamples * 5, last.Samples[^1].Seconds);
    }
}

public class SupervisionTests
{
    /// <summary>
    /// The run id is 32 hex characters, and the run covers the cpu and internal-network items.
    /// </summary>
    static readonly PcCheckRequest Request = new("0123456789abcdef0123456789abcdef", "start", ["cpu", "internal-network"]);

    [Fact]
    public async Task SilentItemIsCancelledAndStrandedItemIsLeft()
    {
        var never = new TaskCompletionSource().Task;
        using var cancel = new CancellationTokenSource();
        var silent = new ItemWatchdog(TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(100));
        // A 100 ms silence limit makes the never-ending task Silent and cancels its token source.
        Assert.Equal(ItemWatchdog.Verdict.Silent, await silent.WatchAsync(never, cancel, CancellationToken.None,
            TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20)));
        Assert.True(cancel.IsCancellationRequested);

        var stranded = new ItemWatchdog(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // With both limits at a minute, an already cancelled outer token makes the item Stranded.
        Assert.Equal(ItemWatchdog.Verdict.Stranded, await stranded.WatchAsync(never, new CancellationTokenSource(),
            new CancellationToken(true), TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20)));
    }

    [Fact]
    public void SupervisionStopsOnCancelLimitSilenceAndStageOverrun()
    {
        var report = new PcCheckReport(Request.RunId, "running", "", DateTime.UtcNow, null,
            [new PcCheckStep("internal-network", "running", "", 0)]);
        var cancelled = new CheckSupervision(Request);
        Assert.Null(cancelled.Observe(TimeSpan.FromSeconds(1), true, report));
        // Observing one second after a cancel request yields no report yet. By 16 s the report's
        // state is cancelled.
        Assert.Equal("cancelled", cancelled.Observe(TimeSpan.FromSeconds(16), false, report)!.State);

        var silent = new CheckSupervision(Request);
        Assert.Null(silent.Observe(TimeSpan.Zero, false, report, 1));
        Assert.Null(silent.Observe(TimeSpan.FromSeconds(89), false, report, 1));
        // With the last argument fixed at 1, there is no report at 89 s, and at 90 s a stop whose
        // message names 90 seconds.
        Assert.Contains("90초", silent.Observe(TimeSpan.FromSeconds(90), false, report, 1)!.Message);

        // The network stage may run 60 s plus the 60 s overrun before it is stopped.
        var stage = new CheckSupervision(Request);
        // Passing the elapsed time as the last argument as well keeps silence from stopping the
        // run, so only the stage limit ends it, at 121 s.
        for (var s = 0; s <= 120; s += 10) Assert.Null(stage.Observe(TimeSpan.FromSeconds(s), false, report, s));
        Assert.Contains("내부 인터넷", stage.Observe(TimeSpan.FromSeconds(121), false, report, 121)!.Message);
    }
}

public class ParsingTests
{
    [Fact]
    public void GpuWorkerLinesAreParsedOnlyForGpuSteps()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new PcCheckStep("gpu", "passed", "ok", 100), PcCheckPolicy.Json);
        // Only the result and progress prefixes parse. Another prefix, a step that is not gpu,
        // broken JSON or a bare word all give null.
        Assert.Equal(("result", "passed"), GpuWorker.Parse("result " + json) is { } r ? (r.Kind, r.Step.Status) : default);
        Assert.Equal("progress", GpuWorker.Parse("progress " + json)?.Kind);
        Assert.Null(GpuWorker.Parse("status " + json));
        Assert.Null(GpuWorker.Parse("result " + json.Replace("\"gpu\"", "\"cpu\"")));
        Assert.Null(GpuWorker.Parse("result {broken"));
        Assert.Null(GpuWorker.Parse("result"));
    }

    [Fact]
    public void TemperatureParseReadsTheHardwareProbeBlock()
    {
        // As 003's probe prints one capture in --serve mode (values over zero only, "0.##").
        const string output = "cpuTemperatureC=61.25\ncpuUsagePercent=12\ncpuClockMhz=4388.5\ncpuPowerW=45.1\r\n"
            + "gpuTemperatureC=58\ngpuCoreTemperatureC=150\ngpuPowerW=120\n";
        var at = DateTime.UtcNow;
        // Lines split on newlines, with a trailing \r tolerated. The GPU value comes only from
        // gpuCoreTemperatureC, and 150 is rejected, so Gpu is null. A clock of 25000 MHz is
        // rejected the same way.
        var reading = CheckTemperature.Parse(output, at);
        Assert.Equal(new CheckTemperatureReading(at, 61.25, null, 4388.5, 45.1), reading);
        Assert.Equal(57, CheckTemperature.Parse("gpuCoreTemperatureC=57\ncpuClockMhz=25000", at).Gpu);
        Assert.Null(CheckTemperature.Parse("cpuClockMhz=25000", at).CpuClockMhz);
    }
}
