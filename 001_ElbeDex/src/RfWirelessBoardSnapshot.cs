namespace ElbeDex;

/// <summary>
/// RF 무선 시리얼 보드 1개의 연결 및 상태 정보를 전달하는 스냅숏입니다.
/// </summary>
/// <param name="BoardId">서버가 관리하는 보드 식별자입니다.</param>
/// <param name="DisplayName">관리자 화면에 표시할 보드 이름입니다.</param>
/// <param name="IsOnline">최근 하트비트 기준으로 보드 연결이 유지되는지 여부입니다.</param>
/// <param name="DeviceReady">보드 내부 RF 장치 준비 여부입니다.</param>
/// <param name="IsBusy">현재 카드 읽기를 수행 중이면 true, 대기 상태면 false입니다.</param>
/// <param name="State">마지막으로 수신한 상태 문자열입니다.</param>
/// <param name="Message">마지막으로 수신한 상태 메시지입니다.</param>
/// <param name="FirmwareVersion">보드가 광고한 펌웨어 버전입니다.</param>
/// <param name="HardwareBoardName">보드가 광고한 하드웨어 보드 이름입니다.</param>
/// <param name="RadioName">보드 내부 무선 장치 모델입니다.</param>
/// <param name="IpAddress">보드가 Wi-Fi로 등록한 IPv4 주소입니다.</param>
/// <param name="WifiRssiDbm">보드 Wi-Fi 수신 감도(dBm)입니다.</param>
/// <param name="ConnectedAtUtc">현재 연결이 시작된 UTC 시각입니다.</param>
/// <param name="LastSeenAtUtc">마지막 하트비트 수신 UTC 시각입니다.</param>
/// <param name="LastError">마지막 보드 오류 메시지입니다.</param>
public sealed record RfWirelessBoardSnapshot(
    string BoardId,
    string DisplayName,
    bool IsOnline,
    bool DeviceReady,
    bool IsBusy,
    string State,
    string Message,
    string FirmwareVersion,
    string HardwareBoardName,
    string RadioName,
    string IpAddress,
    int WifiRssiDbm,
    string ConnectedAtUtc,
    string LastSeenAtUtc,
    string LastError);
