/*
 * Installs low-level keyboard and mouse hooks for the object's lifetime, swallows every event, and
 * watches held keys for the emergency stop combination. Dispose removes both hooks and can be
 * called more than once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PcCafePcCheck;

/// <summary>
/// 점검 중 키보드·마우스 입력을 저수준 훅(WH_KEYBOARD_LL=13·WH_MOUSE_LL=14)으로 차단한다.
/// 비상 중단 키 Ctrl+Alt+Shift+F12가 눌리면 중단 동작을 부른다.
/// </summary>
internal sealed class CheckInputLock : IDisposable
{
    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int kind, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string name);

    private readonly HookProc _keyboard, _mouse;
    private readonly HashSet<int> _down = [];
    private nint _keyboardHook, _mouseHook;

    public CheckInputLock(Action emergencyStop)
    {
        // 두 프로시저는 필드에 붙잡아 GC에 회수되지 않게 한다.
        _keyboard = (code, message, data) =>
        {
            // Negative codes must be passed on unprocessed.
            if (code < 0) return CallNextHookEx(0, code, message, data);
            int key = Marshal.ReadInt32(data);
            // Key-down and system-key-down messages add the key; any other message, such as
            // key-up, removes it.
            if (message is 0x100 or 0x104) _down.Add(key); else _down.Remove(key);
            // Each modifier matches its generic or its left/right code. emergencyStop runs on
            // every key event while all four keys are held, including auto-repeats.
            if (_down.Contains(123) && _down.Any(k => k is 17 or >= 162 and <= 163) && _down.Any(k => k is 18 or >= 164 and <= 165) && _down.Any(k => k is 16 or >= 160 and <= 161))
                emergencyStop();
            return 1;  // 키는 모두 차단한다.
        };
        _mouse = static (code, message, data) => code < 0 ? CallNextHookEx(0, code, message, data) : 1;
        _keyboardHook = SetWindowsHookEx(13, _keyboard, GetModuleHandle(null!), 0);
        _mouseHook = SetWindowsHookEx(14, _mouse, GetModuleHandle(null!), 0);
        if (_keyboardHook == 0 || _mouseHook == 0)
        {
            int error = Marshal.GetLastWin32Error();
            // Removes whichever hook did install before the exception is thrown.
            Dispose();
            throw new Win32Exception(error, "키보드·마우스 차단을 시작하지 못해 점검을 중단했습니다.");
        }
    }

    public void Dispose()
    {
        if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = 0;
    }
}
