/*
 * Defines the fixed stop reasons, a report writer that retries on file errors, and process-wide
 * progress counters. CheckReportPersistence wraps a caller-supplied write action and counts
 * consecutive failures until one succeeds. SaveFinal loops over Save until its time budget runs
 * out. CheckHeartbeat keeps its state in static fields that are read and written atomically, so
 * any thread can bump or read them.
 */
using System.Diagnostics;

namespace PcCafePcCheck;

/// <summary>
/// 점검 중단 사유(상태·메시지·코드)를 한 곳에서 정의한다.
/// </summary>
internal sealed record CheckStopReason(string State, string Message, string Code)
{
    internal static readonly CheckStopReason Remote = new("cancelled", "모니터링에서 점검 중단을 요청했습니다.", "user-cancel");
    internal static readonly CheckStopReason Emergency = new("cancelled", "좌석에서 비상 중단 단축키를 눌렀습니다.", "emergency-stop");
    internal static readonly CheckStopReason Unexpected = new("failed", "점검 실행이 예기치 않게 중단되었습니다.", "unexpected-cancellation");
    internal static readonly CheckStopReason SessionEnding = new("failed", "Windows 종료·다시 시작·로그아웃으로 점검이 중단되었습니다.", "session-ending");
}

/// <summary>
/// 보고서는 안전 종료의 증빙이다. 일시적인 파일 잠금을 실패로 오인하지 않도록 내부에서 제한된 재시도를 수행한다.
/// </summary>
internal sealed class CheckReportPersistence(Action<ElbeDex.PcCheckReport> write)
{
    internal int Failures { get; private set; }
    internal string? LastError { get; private set; }

    /// <summary>
    /// Only IO and access errors count as failures; any other exception from write reaches the
    /// caller.
    /// </summary>
    internal bool Save(ElbeDex.PcCheckReport report)
    {
        try
        {
            write(report);
            Failures = 0;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Failures++;
            LastError = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Blocks the calling thread. Example: with a 1 s budget and a 250 ms delay, attempts run near
    /// 0, 250, 500 and 750 ms, then it gives up. A zero budget still makes one attempt.
    /// </summary>
    internal bool SaveFinal(ElbeDex.PcCheckReport report, TimeSpan budget, int delayMilliseconds = 250)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            if (Save(report)) return true;
            if (watch.Elapsed + TimeSpan.FromMilliseconds(delayMilliseconds) >= budget) return false;
            Thread.Sleep(delayMilliseconds);
        }
    }

    /// <summary>첫 실패와 60번째마다의 반복만 알려, 반복 실패가 긴 점검 로그를 덮지 않게 한다.</summary>
    internal static bool Worth(int failures) => failures == 1 || failures % 60 == 0;
}

internal sealed record CheckStop(string State, string Message);

/// <summary>진행 하트비트는 한 곳에서만 만든다.</summary>
internal static class CheckHeartbeat
{
    private static long _beats, _uiBeats;
    private static string? _stage;

    internal static void Beat() => Interlocked.Increment(ref _beats);
    /// <summary>
    /// Interlocked.Read returns the whole 64-bit count even in a 32-bit process.
    /// </summary>
    internal static long Read() => Interlocked.Read(ref _beats);
    internal static void UiBeat() => Interlocked.Increment(ref _uiBeats);
    internal static long ReadUi() => Interlocked.Read(ref _uiBeats);
    /// <summary>
    /// Volatile access lets a reader on another thread see the latest stage reference without a
    /// lock.
    /// </summary>
    internal static string? Stage { get => Volatile.Read(ref _stage); set => Volatile.Write(ref _stage, value); }
}
