/*
 * Wraps Win32 calls that keep the machine and display awake during a check, block or cancel
 * shutdown, and keep the check window topmost. KeepAwake(true) should be paired with
 * KeepAwake(false) on the same thread, because the execution state is set per thread and
 * _screenSaverOff links the two calls for restoring the screen saver. KeepAwake and
 * CancelPendingShutdown treat a missing entry point or library as a no-op. ExplainShutdownBlock
 * ignores only a missing entry point.
 */
using System.Runtime.InteropServices;

namespace PcCafePcCheck;

/// <summary>Windows 전원 계획을 건드리지 않는 스레드 단위 절전·화면보호기 보호다.</summary>
internal static class CheckPower
{
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint winIni);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint parameter, nint value, uint winIni);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool AbortSystemShutdown(string? machine);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ShutdownBlockReasonCreate(nint window, string reason);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool ShutdownBlockReasonDestroy(nint window);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    private const uint Continuous = 0x80000000, SystemRequired = 1, DisplayRequired = 2;
    private const uint GetScreenSaveActive = 0x0010, SetScreenSaveActive = 0x0011, NoSize = 0x0001, NoMove = 0x0002, NoActivate = 0x0010;
    /// <summary>
    /// _screenSaverOff is set only when this class turned the screen saver off, so restoring never
    /// enables one that was already off. The privilege flag is cached once enabling succeeds and is
    /// retried on each call until then.
    /// </summary>
    private static bool _screenSaverOff, _shutdownPrivilege;

    internal static void KeepAwake(bool on)
    {
        try
        {
            // Continuous alone clears this thread's earlier system and display requirements.
            SetThreadExecutionState(on ? Continuous | SystemRequired | DisplayRequired : Continuous);
            // 화면보호기가 켜져 있을 때만 끄고, 해제할 때 되돌린다.
            if (on && !_screenSaverOff && SystemParametersInfo(GetScreenSaveActive, 0, out bool active, 0) && active)
                _screenSaverOff = SystemParametersInfo(SetScreenSaveActive, 0, 0, 0);
            else if (!on && _screenSaverOff)
            {
                SystemParametersInfo(SetScreenSaveActive, 1, 0, 0);
                _screenSaverOff = false;
            }
        }
        // Outside Windows (Mono) the power calls are missing: the entry point or, for advapi32, the library.
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException) { }
    }

    internal static bool CancelPendingShutdown()
    {
        try
        {
            // Aborting a shutdown needs the shutdown privilege enabled in the process token.
            if (!_shutdownPrivilege) _shutdownPrivilege = EnableShutdownPrivilege();
            return AbortSystemShutdown(null);
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }

    internal static void ExplainShutdownBlock(nint window, bool on)
    {
        try
        {
            // Windows shows the reason text for this window while shutdown is held; the result is
            // discarded.
            _ = on
                ? ShutdownBlockReasonCreate(window, "PC 점검 중입니다. 점검이 끝나면 자동으로 정리됩니다.")
                : ShutdownBlockReasonDestroy(window);
        }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>점검 창을 활성화하지 않고 맨 위에 둔다.</summary>
    internal static void StayOnTop(nint window) => SetWindowPos(window, -1, 0, 0, 0, 0, NoMove | NoSize | NoActivate);

    /// <summary>
    /// Mirrors TOKEN_PRIVILEGES with a single LUID entry. Pack = 4 places Luid at offset 4, as the
    /// native layout expects, instead of 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivileges state, uint length, nint previous, nint returned);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);

    private static bool EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), 0x20 | 0x8, out nint token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out long luid)) return false;
            TokenPrivileges state = new() { Count = 1, Luid = luid, Attributes = 2 };
            // AdjustTokenPrivileges can return true without granting the privilege, so the last
            // error must also be zero.
            return AdjustTokenPrivileges(token, false, ref state, 0, 0, 0) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }
}
