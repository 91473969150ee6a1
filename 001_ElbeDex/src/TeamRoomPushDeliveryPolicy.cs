using System.Globalization;

namespace ElbeDex;

/// <summary>매장 Push 알림 전달 상태와 다음 재시도 계산을 한곳에서 처리합니다.</summary>
public static class TeamRoomPushDeliveryPolicy
{
    public const string RetryPending = "retry";
    public const string RetryUnknown = "retry-unknown";

    public static TeamRoomPushNoticeSnapshot Start(TeamRoomPushNoticeSnapshot notice) =>
        notice with { Delivered = false, DeliveryAccepted = null, DeliveryState = "sending" };

    public static TeamRoomPushNoticeSnapshot Complete(
        TeamRoomPushNoticeSnapshot notice,
        bool? accepted) =>
        notice with {
            Delivered = true,
            DeliveryAccepted = accepted,
            DeliveryState = accepted == true ? "sent" : accepted == false ? "failed" : "unknown"
        };

    public static TeamRoomPushNoticeSnapshot RecoverInterrupted(
        TeamRoomPushNoticeSnapshot notice,
        bool inFlight) =>
        notice.DeliveryState == "sending" && !inFlight
            ? Complete(notice, null)
            : notice;

    /// <summary>
    /// 응답 없음과 전송 도중 중단은 이미 도달했을 수 있으므로 같은 복제본으로만 재시도합니다.
    /// 지수 배수는 상한이 있어 대기열 변경 없이 무한히 커지지 않습니다.
    /// </summary>
    public static TeamRoomPushNoticeSnapshot Retry(
        TeamRoomPushNoticeSnapshot notice,
        DateTime nowUtc,
        bool possiblyDispatched)
    {
        // Attempts stay within 1..20, which also keeps Math.Pow small.
        var attempts = Math.Clamp(notice.Attempts + 1, 1, 20);
        // Delay doubles from 15 s: 15, 30, 60, 120, 240, then capped at 300 s from the sixth
        // attempt on.
        var delay = TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, attempts - 1)));
        return notice with {
            Delivered = false,
            DeliveryAccepted = null,
            DeliveryState = possiblyDispatched || notice.DeliveryState == RetryUnknown
                ? RetryUnknown
                : RetryPending,
            Attempts = attempts,
            NextAttemptAtUtc = (nowUtc + delay).ToString("O")
        };
    }

    /// <summary>전송 경로 오류 등 수신기가 처리 중일 수 있는 실패만 재시도 대상입니다.</summary>
    public static bool IsPermanentRefusal(int status) =>
        status is 400 or 401 or 403 or 404 or 410 or 422;

    /// <summary>특정 기기의 일시 실패가 이후 다른 Push 전송 순서를 막지 않도록 도달 가능한 시각만 봅니다.</summary>
    public static bool IsDue(
        TeamRoomPushNoticeSnapshot notice,
        DateTime nowUtc) =>
        string.IsNullOrEmpty(notice.NextAttemptAtUtc) ||
        !DateTime.TryParse(
            notice.NextAttemptAtUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var due) ||
        due <= nowUtc;

    /// <summary>
    /// 수신 거절이 확인되지 않은 완료 알림과 응답 없이 재시도 중인 알림은
    /// 이미 도달했을 수 있는 것으로 봅니다.
    /// </summary>
    public static bool WasPossiblyDelivered(TeamRoomPushNoticeSnapshot notice) =>
        (notice.Delivered && notice.DeliveryState != "sending" && notice.DeliveryAccepted is not false) ||
        notice.DeliveryState == RetryUnknown;
}
