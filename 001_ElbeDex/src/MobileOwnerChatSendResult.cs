namespace ElbeDex;

/// <summary>
/// PC 앱이 모바일 소유자 채팅 발송 결과(대상 수, 발송 시각, 메시지/브로드캐스트 ID)를 돌려줄 때 쓰는 DTO입니다.
/// </summary>
public sealed record MobileOwnerChatSendResult(
    int TargetCount,
    string SentAtUtc,
    string MessageId = "",
    string BroadcastId = "");
