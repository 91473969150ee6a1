/*
 * Immutable records describe a PC check run: a report holds its steps, each step may carry metrics
 * and timed samples, and a reply wraps an optional report with success and pending flags.
 */
namespace ElbeDex;

// Renamed from PcCheckMetric: PcCheckContracts.cs declares the PcCheckMetric(Label, Value, Unit)
// that every caller uses; this keyed, text-valued shape has no caller yet.
public sealed record PcCheckMetricRow(
    string Key,
    string Label,
    string Value,
    string Status);

/// <summary>
/// Only Seconds and Progress are required, so one sample shape can carry any mix of temperatures,
/// values, errors or network speeds.
/// </summary>
public sealed record PcCheckSample(
    double Seconds,
    int Progress,
    double? CpuTemperatureC = null,
    double? GpuTemperatureC = null,
    double? Value = null,
    double? Errors = null,
    double? DownloadMbps = null,
    double? UploadMbps = null,
    bool CpuGapBefore = false,
    bool GpuGapBefore = false);

/// <summary>
/// Metrics and Samples default to null rather than empty arrays, so readers must check for null.
/// </summary>
public sealed record PcCheckStep(
    string Item,
    string Status,
    string Message,
    int Progress = 0,
    PcCheckMetric[]? Metrics = null,
    PcCheckSample[]? Samples = null,
    string? FailureCode = null);

/// <summary>
/// TimeLimitSeconds defaults to 480, eight minutes, when not given.
/// </summary>
public sealed record PcCheckReport(
    string RunId,
    string Status,
    string Message,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc = null,
    PcCheckStep[]? Steps = null,
    int Progress = 0,
    int TimeLimitSeconds = 480,
    string? FailureCode = null)
{
    /// <summary>
    /// The match is exact and case-sensitive, so "Completed" or any other status counts as not
    /// terminal.
    /// </summary>
    public bool Terminal =>
        Status is "completed" or "failed" or "cancelled";
}

public sealed record PcCheckReply(
    bool Success,
    string Message,
    PcCheckReport? Report = null,
    bool Pending = false,
    int EngineVersion = 0);
