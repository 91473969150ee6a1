namespace ElbeDex;

/// <summary>
/// 보드 최초 초기화 및 펌웨어 쓰기 결과입니다.
/// </summary>
/// <param name="Success">펌웨어 쓰기 명령 성공 여부입니다.</param>
/// <param name="Message">사용자에게 표시할 결과 메시지입니다.</param>
/// <param name="Board">쓰기 후 반환된 보드 정보입니다. 없으면 null입니다.</param>
/// <param name="FirmwareVersion">펌웨어 버전입니다.</param>
public sealed record RfBoardFirmwareUploadResult(
    bool Success,
    string Message,
    RfWirelessBoardSnapshot? Board,
    string FirmwareVersion);
