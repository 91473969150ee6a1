/*
 * Asks the Windows Terminal Services API for the calling session's information and returns its
 * logon time as UTC ticks, which NoticeBootId uses as the logon identity. A failed call, a short
 * buffer, a missing or out-of-order time, or an implausible date yields null, and the native
 * buffer is freed once it has been obtained.
 */
using System.Runtime.InteropServices;

namespace PcCafeMonitorClient;

/// <summary>
/// Reads the interactive session's WTS logon time.
/// </summary>
internal static class SessionLogonTime
{
    private const int WtsSessionInfo = 24;
    private static readonly nint CurrentServer = nint.Zero;
    private const int CurrentSession = -1;

    /// <summary>
    /// The layout must match the native structure exactly: sequential fields, Unicode fixed-length
    /// inline strings, and times as 64-bit FILETIME counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsInfo
    {
        public int State;
        public uint SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames;
        public uint IncomingCompressedBytes, OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("wtsapi32.dll", SetLastError = true,
        EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(
        nint server, int sessionId, int infoClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// Returns the current session's logon time in UTC ticks, or null when it is
    /// unavailable or implausible.
    /// </summary>
    public static long? TryRead()
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (!WTSQuerySessionInformation(CurrentServer, CurrentSession, WtsSessionInfo,
                out nint buffer, out int size))
            return null;
        if (buffer == nint.Zero) return null;
        try
        {
            WtsInfo info;
            DateTime logon;
            // The returned buffer must be at least the managed structure's size before it is
            // copied.
            if (size < Marshal.SizeOf<WtsInfo>()) return null;
            info = Marshal.PtrToStructure<WtsInfo>(buffer);
            if (info.LogonTime <= 0 || info.CurrentTime < info.LogonTime) return null;
            // FromFileTimeUtc throws ArgumentOutOfRangeException for a value beyond DateTime's
            // range, and the catch turns that into null.
            logon = DateTime.FromFileTimeUtc(info.LogonTime);
            // An implausible native value is not identity; NoticeBootId then
            // falls back to the measured boot time.
            return logon.Year >= 1990 && logon <= DateTime.UtcNow.AddMinutes(5)
                ? logon.Ticks
                : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        finally
        {
            // Reached only after a non-null buffer was returned, so the memory allocated by WTS is
            // released on every path out of the try.
            WTSFreeMemory(buffer);
        }
    }
}
