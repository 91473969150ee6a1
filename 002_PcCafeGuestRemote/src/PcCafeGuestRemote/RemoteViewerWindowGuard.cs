using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PcCafeGuestRemote;

// Tells whether the user has worked with a viewer window since the launcher first looked at it,
// so automatic placement and scaling never undo what the user did.
internal static class RemoteViewerWindowGuard
{
    [StructLayout(LayoutKind.Sequential)] private struct LastInputInfo { public uint Size, Time; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    private static readonly ConcurrentDictionary<IntPtr, uint> FirstSeen = new();
    private static readonly ConcurrentDictionary<IntPtr, bool> Touched = new();

    internal static bool WasInteractedWith(IntPtr window)
    {
        if (Touched.ContainsKey(window)) return true;
        LastInputInfo input = new() { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref input)) return false;
        // The first look records the last input time; input after it while the window has the
        // focus (a click, a drag, a key) is the user's, and stays remembered.
        uint seen = FirstSeen.GetOrAdd(window, input.Time);
        if (input.Time == seen || GetForegroundWindow() != window) return false;
        Touched[window] = true;
        return true;
    }
}
