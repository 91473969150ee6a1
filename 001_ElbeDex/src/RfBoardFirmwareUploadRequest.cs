using System.Text;

namespace ElbeDex;

/// <summary>
/// 보드 최초 초기화 및 펌웨어 쓰기 요청입니다.
/// </summary>
/// <param name="BoardId">보드가 등록될 식별자입니다.</param>
/// <param name="DisplayName">보드 목록에 표시할 이름입니다.</param>
/// <param name="SerialPort">업로드에 사용할 시리얼 포트 이름입니다.</param>
/// <param name="BaudRate">업로드 통신 속도입니다.</param>
/// <param name="WifiSsid">보드가 연결할 Wi-Fi SSID입니다.</param>
/// <param name="WifiPassword">보드가 연결할 Wi-Fi 비밀번호입니다.</param>
/// <param name="ServerHost">보드가 서버에 연결할 호스트 또는 IPv4 주소입니다.</param>
/// <param name="ServerPort">보드가 서버에 연결할 포트입니다.</param>
public sealed record RfBoardFirmwareUploadRequest(
    string BoardId,
    string DisplayName,
    string SerialPort,
    int BaudRate,
    string WifiSsid,
    string WifiPassword,
    string ServerHost,
    int ServerPort)
{
    /// <summary>
    /// Replaces the compiler-generated record member list so ToString and logs never print the
    /// Wi-Fi password; returning true tells the record's ToString that members were written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("BoardId = ").Append(BoardId);
        builder.Append(", DisplayName = ").Append(DisplayName);
        builder.Append(", SerialPort = ").Append(SerialPort);
        builder.Append(", BaudRate = ").Append(BaudRate);
        builder.Append(", WifiSsid = ").Append(WifiSsid);
        // A non-empty password prints as "***"; null or empty prints as it is, so logs still show
        // when no password was given.
        builder.Append(", WifiPassword = ").Append(string.IsNullOrEmpty(WifiPassword) ? WifiPassword : "***");
        builder.Append(", ServerHost = ").Append(ServerHost);
        builder.Append(", ServerPort = ").Append(ServerPort);
        return true;
    }
}
