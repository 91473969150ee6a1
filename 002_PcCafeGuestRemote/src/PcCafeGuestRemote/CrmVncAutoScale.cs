using System.Diagnostics;
using System.Runtime.InteropServices;
using ElbeDex;

namespace PcCafeGuestRemote;

// TightVNC's "-scale=auto" fits the remote screen to the window when the window is sized. A
// viewer that opens fullscreen or where it last was is never resized by the layout, so once its
// window is up it gets one size message for the client area it actually has.
internal static class CrmVncAutoScale
{
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    internal static void ApplyWhenConnected(int? processId, CrmRemotePreferences? settings)
    {
        const uint WmSize = 0x0005;
        if (!processId.HasValue || settings?.VncScale != "auto") return;
        _ = Task.Run(async () =>
        {
            try
            {
                using Process process = Process.GetProcessById(processId.Value);
                // Only the TightVNC viewer takes the scale setting (VncViewerController.TryStartCrmSession).
                if (!process.ProcessName.Equals("tvnviewer", StringComparison.OrdinalIgnoreCase)) return;
                // Waits like the layout does: up to 120 × 500 ms for the connected viewer window.
                for (int attempt = 0; attempt < 120 && !process.HasExited; attempt++)
                {
                    IntPtr window = CrmViewerWindowLayout.FindViewerWindow(process.Id);
                    if (window != IntPtr.Zero)
                    {
                        if (RemoteViewerWindowGuard.WasInteractedWith(window) || !GetClientRect(window, out Rect client)) return;
                        PostMessage(window, WmSize, IntPtr.Zero, (IntPtr)((client.Bottom << 16) | (client.Right & 0xFFFF)));
                        return;
                    }
                    await Task.Delay(500);
                }
            }
            catch { }
        });
    }
}
