/*
 * Records for per-PC CPU and GPU temperature and load samples, and the summaries and time buckets
 * built from them.
 */
namespace ElbeDex;

public sealed record TemperatureSample(
    string PcNumber,
    DateTime AtUtc,
    double? CpuC,
    double? GpuC,
    double? CpuLoad,
    double? GpuLoad);

/// <summary>
/// Histogram maps an integer key to a sample count.
/// </summary>
public sealed record TemperatureMetric(
    double? Max,
    double? Average,
    double? Min,
    int Samples,
    Dictionary<int, int> Histogram,
    double? IdleMin,
    double? LoadMax,
    DateTime? PeakAtUtc);

public sealed record TemperatureBucket(double? Max, double? Average, int Samples);

public sealed record TemperaturePoint(DateTime AtUtc, TemperatureBucket Cpu, TemperatureBucket Gpu);
