/*
 * Keeps the running CPU and GPU temperature and sample history for one check, and stamps it onto
 * each progress step. Record cleans the readings, tracks their maxima and missing-reading gaps,
 * rebuilds the step's temperature, clock and power metrics, and picks one value and one error
 * count for the step's item. It stores a sample only at a 5-second interval or on a notable
 * change. Past MaximumSamples it calls Compact, and it returns the step with the current metrics
 * and a fresh array of samples.
 */
using System.Collections.Generic;
using System.Linq;
using ElbeDex;

namespace PcCafePcCheck;

/// <summary>
/// CPU·GPU 온도 이력의 유일한 소유자다. 진행 화면과 최종 보고서는 같은 측정 간격의
/// 최고값·표본을 사용해야 두 화면의 수치가 어긋나지 않는다.
/// </summary>
internal sealed class CheckHistory
{
    /// <summary>
    /// Compaction runs once the count reaches 242: even indices 0–240 plus the last index give 122
    /// samples, plus at most eight series extremes.
    /// </summary>
    internal const int MaximumSamples = 241;
    private double? _cpuMax, _gpuMax;
    /// <summary>
    /// Set when any reading since the last stored sample was missing, even one whose sample was
    /// skipped, so the chart can break its line there.
    /// </summary>
    private bool _cpuGap, _gpuGap;
    private readonly List<PcCheckSample> _samples = [];

    /// <summary>보고서의 온도와 표본 차트는 같은 "유효 온도" 경계를 따른다.</summary>
    internal static double? Temperature(double? value) => value is > 0 and < 150 && double.IsFinite(value.Value) ? value : null;

    internal PcCheckStep Record(PcCheckStep step, double seconds, double? cpu, double? gpu, double? cpuClockMhz = null, double? cpuPowerW = null)
    {
        // Readings not strictly between 0 and 150 °C become null here (for example 0 or 160), so
        // they count neither toward the maxima nor as a sample value.
        cpu = Temperature(cpu);
        gpu = Temperature(gpu);
        // True on the first valid reading or a new maximum, which forces a sample to be stored
        // even inside the 5-second window.
        bool temperatureChanged = (cpu is { } c && (_cpuMax is not { } max1 || c > max1))
            || (gpu is { } g && (_gpuMax is not { } max2 || g > max2));
        _cpuGap |= cpu is null;
        _gpuGap |= gpu is null;
        if (cpu is { } cc) _cpuMax = Math.Max(_cpuMax ?? cc, cc);
        if (gpu is { } gg) _gpuMax = Math.Max(_gpuMax ?? gg, gg);
        // Labels this method injects are removed first, so calling Record again on a step it
        // already returned does not duplicate them; any label starting with a temperature name is
        // dropped.
        List<PcCheckMetric> metrics = [.. (step.Metrics ?? []).Where(m => !m.Label.StartsWith("CPU 온도") && !m.Label.StartsWith("GPU 온도")
            && m.Label is not "CPU 최고 온도" and not "GPU 최고 온도" and not "CPU 클럭" and not "CPU 소비전력")];
        PutTemperature("CPU 온도", cpu);
        PutTemperature("CPU 최고 온도", _cpuMax);
        PutTemperature("GPU 온도", gpu);
        PutTemperature("GPU 최고 온도", _gpuMax);
        if (cpuClockMhz is { } mhz && mhz is > 0 and < 20_000 && double.IsFinite(mhz)) metrics.Add(new PcCheckMetric("CPU 클럭", mhz, "MHz"));
        if (cpuPowerW is { } w && w is > 0 and < 2000 && double.IsFinite(w)) metrics.Add(new PcCheckMetric("CPU 소비전력", w, "W"));

        // Looked up after the injected metrics are added. A cpu step falls back to the program's
        // own CPU share, and any item other than cpu, memory or gpu is read as a network step
        // using download.
        double? value = step.Item == "cpu" ? Metric("CPU 사용률") ?? Metric("점검 프로그램 CPU 점유")
            : Metric(step.Item == "memory" ? "검증 데이터" : step.Item == "gpu" ? "렌더 FPS" : "다운로드");
        double? errors = Metric(step.Item == "cpu" ? "연산 오류" : step.Item == "memory" ? "오류" : step.Item == "gpu" ? "픽셀·API 오류" : "ICMP 무응답");
        double? download = Metric("다운로드"), upload = Metric("업로드");
        var current = new PcCheckSample(Math.Round(Math.Max(0, seconds), 2), step.Progress,
            cpu, gpu, value, errors, download, upload, _cpuGap, _gpuGap);

        // 온도가 변하지 않는 표본은 5초 간격으로만 남긴다. 최고 온도 갱신, 네트워크 진행 변화,
        // 종료 상태는 항상 남긴다.
        bool terminal = step.Status != "running";
        // Example: with the last sample at 10.00 s, a quiet reading at 12 s is skipped and one at
        // 15 s is stored. A non-running status or a network progress change is stored at once.
        if (_samples.Count == 0 || seconds - _samples[^1].Seconds >= 5 || terminal || temperatureChanged
            || (step.Item.EndsWith("network") && _samples[^1].Progress != step.Progress))
        {
            // Rounding can give a time no later than the last sample's, so that sample is
            // overwritten and sample times stay strictly increasing.
            if (_samples.Count > 0 && current.Seconds <= _samples[^1].Seconds)
                _samples[^1] = current;
            else
                _samples.Add(current);
            // Reset to the current reading alone, because the stored sample now carries the
            // accumulated gap history.
            _cpuGap = cpu is null;
            _gpuGap = gpu is null;
            if (_samples.Count > MaximumSamples) Compact();
        }
        return step with { Metrics = metrics.ToArray(), Samples = _samples.ToArray() };

        void PutTemperature(string label, double? value)
        {
            if (value is { } temperature) metrics.Add(new PcCheckMetric(label, temperature, "°C"));
        }
        double? Metric(string label)
        {
            PcCheckMetric? item = metrics.FirstOrDefault(m => m.Label == label);
            return item is null || !double.IsFinite(item.Value) ? null : item.Value;
        }
    }

    /// <summary>
    /// 짝수 번째 표본·마지막 표본과 각 계열의 최고·최저 표본을 보존하는 압축이다. 장기 점검의
    /// 차트가 정점과 최고·최저를 잃지 않는다.
    /// </summary>
    private void Compact()
    {
        var keep = Enumerable.Range(0, _samples.Count).Where(i => i % 2 == 0).ToHashSet();
        keep.Add(_samples.Count - 1);
        foreach (var value in new Func<PcCheckSample, double?>[]
            { static s => s.CpuTemperatureC, static s => s.GpuTemperatureC, static s => s.Value, static s => s.Errors })
        {
            var indices = Enumerable.Range(0, _samples.Count).Where(i => value(_samples[i]) is not null).ToArray();
            if (indices.Length > 0) { keep.Add(indices.MaxBy(i => value(_samples[i])!.Value)); keep.Add(indices.MinBy(i => value(_samples[i])!.Value)); }
        }
        var compacted = new List<PcCheckSample>();
        int previous = -1;
        foreach (int i in keep.Order())
        {
            // The span covers the dropped samples and the kept one itself, so a discarded missing
            // reading still marks a gap before the next kept sample.
            var gap = _samples.Skip(previous + 1).Take(i - previous);
            compacted.Add(_samples[i] with
            {
                CpuGapBefore = gap.Any(s => s.CpuGapBefore || s.CpuTemperatureC is null),
                GpuGapBefore = gap.Any(s => s.GpuGapBefore || s.GpuTemperatureC is null)
            });
            previous = i;
        }
        _samples.Clear();
        _samples.AddRange(compacted);
    }
}
