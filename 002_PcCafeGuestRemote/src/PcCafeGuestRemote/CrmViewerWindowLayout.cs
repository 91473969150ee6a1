/*
 * Positions and sizes the window of an already running viewer process according to the user's
 * window preferences, after first passing the same process to the VNC auto-scale step. A
 * background task polls the process's top-level windows until FindViewerWindow picks a large
 * enough main window. It then places that window using CrmRdpFile.WindowBounds on the chosen
 * monitor's working area. For non-maximized layouts it checks a few more times and restores the
 * size if the viewer has resized itself in place.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using ElbeDex;

namespace PcCafeGuestRemote;

internal static class CrmViewerWindowLayout
{
    private delegate bool Callback(IntPtr window, IntPtr state);
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool EnumWindows(Callback callback, IntPtr state);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    /// <summary>
    /// Returns immediately; placement runs on a thread-pool task whose errors, such as the process
    /// having already exited, are swallowed. Fullscreen and "unchanged" modes leave the window
    /// alone.
    /// </summary>
    internal static void ApplyWhenConnected(int? processId, CrmRemotePreferences? settings)
    {
        const uint SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
        const int ShowMaximized = 3;
        CrmVncAutoScale.ApplyWhenConnected(processId, settings);
        if (!processId.HasValue || settings is null || settings.WindowMode is "fullscreen" or "unchanged") return;
        bool maximize = settings.WindowMode == "maximized";
        // "primary" selects the primary screen when one exists; any other value uses the screen
        // under the mouse cursor.
        Screen screen = settings.Monitor == "primary" &&
            Screen.PrimaryScreen is not null ? Screen.PrimaryScreen : Screen.FromPoint(Cursor.Position)!;
        Rectangle bounds = CrmRdpFile.WindowBounds(settings, screen.WorkingArea);
        _ = Task.Run(async () =>
        {
            try
            {
                using Process process = Process.GetProcessById(processId.Value);
                IntPtr target = IntPtr.Zero;
                // Up to 120 tries at 500 ms, so roughly a minute for the viewer window to appear,
                // stopping early if the process exits.
                for (int attempt = 0; attempt < 120 && !process.HasExited && target == IntPtr.Zero; attempt++)
                {
                    target = FindViewerWindow(process.Id);
                    if (target == IntPtr.Zero) await Task.Delay(500);
                }
                // A move or resize the user has already made takes priority over the configured
                // layout.
                if (target == IntPtr.Zero || !StillOurs(target, process.Id) ||
                    RemoteViewerWindowGuard.WasInteractedWith(target)) return;
                // NoActivate leaves keyboard focus where it is, and NoZOrder leaves the stacking
                // order untouched.
                SetWindowPos(target, IntPtr.Zero,
                    bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                    SwpNoActivate | SwpNoZOrder);
                if (maximize)
                {
                    ShowWindow(target, ShowMaximized);
                    return;
                }
                // CRM Remote stores the former maximized remote desktop size.
                // Windows can reopen it as a maximized RDP window after a
                // transient resize; reapply only our bounded window state.
                for (int attempt = 0; attempt < 4 && !process.HasExited; attempt++)
                {
                    // Four checks 400 ms apart give roughly 1.6 seconds of watching after
                    // placement.
                    await Task.Delay(400);
                    if (!StillOurs(target, process.Id) || IsIconic(target) ||
                        IsZoomed(target) || RemoteViewerWindowGuard.WasInteractedWith(target)) return;
                    if (!GetWindowRect(target, out Rect current)) return;
                    // Only move a window that is still essentially where it
                    // was put. CRM Remote's own window is restored to whatever
                    // position the remote desktop last remembered, so fighting
                    // its trailing moves turns a pixel of drift into a visible
                    // push back and forth.
                    if (Math.Abs(current.Left - bounds.Left) > 2 || Math.Abs(current.Top - bounds.Top) > 2) return;
                    // Example: with bounds of 1280×720 at (100, 50), a window at left 101, top 50,
                    // right 1381, bottom 770 is within 2 pixels in size and position, so nothing
                    // is done. If its width had grown to 1920, only the size would be reset,
                    // keeping the current position.
                    if (Math.Abs(current.Right - current.Left - bounds.Width) <= 2 &&
                        Math.Abs(current.Bottom - current.Top - bounds.Height) <= 2) return;
                    SetWindowPos(target, IntPtr.Zero, 0, 0, bounds.Width, bounds.Height, SwpNoMove | SwpNoZOrder | SwpNoActivate);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Guards against the handle having closed, been hidden, or been reused by another process
    /// between polls.
    /// </summary>
    private static bool StillOurs(IntPtr window, int processId)
    {
        if (!IsWindow(window) || !IsWindowVisible(window)) return false;
        GetWindowThreadProcessId(window, out uint owner);
        return (int)owner == processId;
    }

    /// <summary>
    /// Returns the first top-level window EnumWindows reports for the process that is visible, is
    /// not a standard dialog, has no visible owner, and has a client area of at least 300×200.
    /// Returns IntPtr.Zero if no window matches.
    /// </summary>
    internal static IntPtr FindViewerWindow(int processId)
    {
        const uint GwOwner = 4;
        const string DialogClass = "#32770";
        IntPtr found = IntPtr.Zero;
        _ = EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if ((int)owner != processId || !IsWindowVisible(window)) return true;
            var name = new StringBuilder(256);
            GetClassName(window, name, name.Capacity);
            IntPtr owned = GetWindow(window, GwOwner);
            // The Windows remote desktop host keeps a few tiny helper
            // windows; a bogus small hit or a dialog must never receive it.
            if (name.ToString() == DialogClass || owned != IntPtr.Zero && IsWindowVisible(owned) ||
                !GetClientRect(window, out Rect client) || client.Right < 300 || client.Bottom < 200) return true;
            found = window;
            // Returning false stops the enumeration at the first match.
            return false;
        }, IntPtr.Zero);
        return found;
    }
}
