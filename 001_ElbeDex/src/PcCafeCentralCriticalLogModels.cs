/*
 * Two immutable records: one carries a critical error report with store, source, severity, message
 * and optional trace, request and suppression details; the other carries the reply flags and
 * message.
 */
namespace ElbeDex;
/// <summary>
/// Only the first nine values are required; the rest default to empty strings or zero. Timestamps
/// are kept as strings.
/// </summary>
public sealed record CentralCriticalErrorReportRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string Source,
    string Severity,
    string Category,
    string Message,
    string Detail,
    string OccurredAtUtc,
    string TraceId = "",
    string Path = "",
    string Method = "",
    int StatusCode = 0,
    long ElapsedMilliseconds = 0,
    string FailureReason = "",
    string ExceptionType = "",
    string PcNumber = "",
    string AppVersion = "",
    string MachineName = "",
    int SuppressedCount = 0,
    string SuppressedPcNumbers = "");

/// <summary>
/// Accepted and CollectionEnabled are separate flags, so each can be set independently.
/// </summary>
public sealed record CentralCriticalErrorReportResult(
    bool Accepted,
    bool CollectionEnabled,
    string Message,
    string ReceivedAtUtc);
