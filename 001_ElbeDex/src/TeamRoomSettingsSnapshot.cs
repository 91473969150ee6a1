namespace ElbeDex;

/// <summary>팀룸/파티 운영 설정.</summary>
public sealed record TeamRoomSettingsSnapshot(
    bool Enabled = false,
    List<TeamRoomSnapshot>? Rooms = null,
    bool LockByDefault = true,
    bool SendScreenMessage = true,
    bool SendTts = true,
    int GraceMinutes = 5,
    string TtsTemplate =
        "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중으로, {유예시간}분 후 자동 사용종료 및 정산됩니다. 카운터로 문의해 주세요.",
    bool AutoSettleEnabled = false,
    bool SendStartTts = false,
    string StartTtsTemplate = "{룸이름}의 로그인이 완료되어 팀룸 이용이 시작되었습니다. 즐거운 시간 보내세요.",
    bool AppQueueEnabled = false,
    bool RemoteQueueEnabled = false,
    string PaymentMode = "none",
    List<TeamRoomDepositRate>? DepositRates = null,
    bool TabletQueueEnabled = false,
    bool EnforceRoomLock = false,
    int CallExpireMinutes = 10,
    bool SendReservationSms = false,
    bool SendCallSms = false,
    string Revision = "",
    bool SendAppAndSmsTogether = false,
    bool AutoUnlockOnCall = false,
    bool SendCancelSms = false,
    bool SmsEnabled = true,
    int UnlockExpireMinutes = 0,
    bool TabletRoomPickEnabled = true,
    bool AutoCallOnVacant = false,
    List<TeamRoomTtsRule>? TtsAnnouncements = null);
