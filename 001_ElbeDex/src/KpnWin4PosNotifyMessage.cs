using System.Runtime.InteropServices;

namespace ElbeDex;

/// <summary>
/// Win4POSDll 이 알림창(카드삽입/서명 대기 등) 표시를 요청할 때 발송하는 창 메시지.
/// wParam=알림 코드, lParam=닫힘까지 표시 시간(ms).
/// </summary>
public static class KpnWin4PosNotifyMessage
{
    /// <summary>
    /// The message is registered once. On a non-Windows system, or on failure, the id is 0 and
    /// TryParse then matches nothing.
    /// </summary>
    private static readonly Lazy<uint> MessageId = new(() =>
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? RegisterWindowMessage("FDK_WIN4POS_NOTI_REG_WIN_MSG")
                : 0U;
        }
        catch
        {
            return 0U;
        }
    });

    /// <summary>RegisterWindowMessage 로 등록한 메시지 ID.</summary>
    public static uint Id => MessageId.Value;

    public static bool TryParse(int message, nint wParam, nint lParam, out int notifyCode, out int autoCloseMilliseconds)
    {
        notifyCode = 0;
        autoCloseMilliseconds = 0;
        var messageId = Id;
        // RegisterWindowMessage returns values from 0xC000 to 0xFFFF, so the int comparison is
        // exact.
        if (messageId == 0 || message != unchecked((int)messageId))
        {
            return false;
        }

        // On 64-bit, these casts keep only the low 32 bits of wParam and lParam.
        notifyCode = (int)wParam;
        autoCloseMilliseconds = (int)lParam;
        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);
}
