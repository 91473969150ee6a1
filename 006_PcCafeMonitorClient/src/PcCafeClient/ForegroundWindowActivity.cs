using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PcCafeClient;

/// <summary>The window the visitor is using: its process and title. Process id 0 means none is known.</summary>
internal sealed record ForegroundWindowActivity(int ProcessId, string ProcessName, string Caption);

/// <summary>Reads the foreground window's process and caption through user32.</summary>
internal static class ForegroundWindowActivityProbe
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int count);

    /// <summary>
    /// Captures the foreground window, or <paramref name="window"/> when given. Returns an empty
    /// activity (process id 0) when no window or process can be read.
    /// </summary>
    public static ForegroundWindowActivity Capture(nint? window)
    {
        try
        {
            var handle = window ?? GetForegroundWindow();
            if (handle == 0) return new(0, "", "");
            GetWindowThreadProcessId(handle, out var pid);
            var caption = new StringBuilder(512);
            GetWindowText(handle, caption, caption.Capacity);
            if (pid == 0) return new(0, "", caption.ToString());
            using var process = Process.GetProcessById((int)pid);
            return new((int)pid, process.ProcessName, caption.ToString());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or ArgumentException or InvalidOperationException)
        {
            return new(0, "", "");
        }
    }
}
