namespace ElbeDex;

/// <summary>
/// 중앙 서버가 수신한 PC 치명 오류 보고 스냅샷입니다.
/// </summary>
public sealed record CentralCriticalErrorLogEntrySnapshot(
    string ErrorId,
    string StoreId,
    string StoreName,
    string Source,
    string Severity,
    string Category,
    string Message,
    string Detail,
    string OccurredAtUtc,
    string ReceivedAtUtc,
    string TraceId = "",
    string Path = "",
    string Method = "",
    int StatusCode = 0,
    long ElapsedMilliseconds = 0L,
    string FailureReason = "",
    string ExceptionType = "",
    string PcNumber = "",
    string AppVersion = "",
    string MachineName = "",
    string RemoteAddress = "",
    int OccurrenceCount = 0,
    string FirstOccurredAtUtc = "",
    string FirstReceivedAtUtc = "",
    string RecentPcNumbers = "");
