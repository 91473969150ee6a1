/*
 * Immutable records hold temperature report data: a report covers a UTC time window and holds a
 * list of per-seat reports, each with CPU and GPU metrics and three point lists.
 */
namespace ElbeDex;

/// <summary>
/// LastSampleAtUtc is nullable, so callers must handle a seat with no recorded sample time.
/// </summary>
public sealed record TemperatureSeatReport(
    string PcNumber,
    TemperatureMetric Cpu,
    TemperatureMetric Gpu,
    IReadOnlyList<TemperaturePoint> Points,
    IReadOnlyList<TemperaturePoint> Hours,
    IReadOnlyList<TemperaturePoint> Days,
    DateTime? LastSampleAtUtc);

/// <summary>
/// FirstSampleAtUtc may likewise be null.
/// </summary>
public sealed record TemperatureReport(
    string Range,
    DateTime FromUtc,
    DateTime ToUtc,
    DateTime? FirstSampleAtUtc,
    int SampleMinutes,
    bool StorageHealthy,
    IReadOnlyList<TemperatureSeatReport> Seats);
