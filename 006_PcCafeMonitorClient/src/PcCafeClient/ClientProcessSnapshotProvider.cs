/*
 * Gathers the machine side of a game-performance sample from Win32 calls, the registry and an
 * external probe. CaptureGamePerformanceIdentity builds the fixed description: CPU name, primary
 * adapter, memory totals and current display mode. CaptureGamePerformanceSensors copies that
 * identity with fresh sensor values parsed from the probe's output, and
 * CaptureGamePerformanceForegroundMetrics reads only refresh rate and memory load. Each native
 * call is wrapped so that a missing DLL, missing entry point or failed call yields null or 0
 * instead of an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ElbeDex;
using Microsoft.Win32;

namespace PcCafeClient;

/// <summary>
/// The hardware side of a game-performance sample: which machine (CPU, GPU, memory, monitor),
/// its sensor readings from the hardware probe, and the live refresh rate and memory load.
/// </summary>
internal static class ClientProcessSnapshotProvider
{
    /// <summary>
    /// Field order and types follow the Win32 MEMORYSTATUSEX layout; Length must hold the struct
    /// size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>
    /// Mirrors DISPLAY_DEVICEW, with the fixed-length strings marshalled as inline UTF-16 buffers
    /// of the stated character counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Display-side layout of DEVMODEW, keeping the printer-era fields so that the pixel sizes and
    /// DisplayFrequency land at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, int index, ref DisplayDevice info, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? device, int mode, ref DevMode info);

    /// <summary>
    /// The DISPLAY_DEVICE_PRIMARY_DEVICE bit in StateFlags.
    /// </summary>
    private const int PrimaryDevice = 4;
    /// <summary>
    /// ENUM_CURRENT_SETTINGS asks for the active mode instead of an entry from the mode list.
    /// </summary>
    private const int CurrentSettings = -1;

    /// <summary>Installed physical memory in bytes, or 0 when it cannot be read.</summary>
    public static long InstalledMemoryBytes => Memory() is { } m ? (long)m.TotalPhys : 0;

    /// <summary>Which machine this is: CPU, GPU, memory and primary monitor. No sensors.</summary>
    public static ClientProcessListSnapshot CaptureGamePerformanceIdentity()
    {
        // Each helper may return null; the snapshot below then falls back to empty strings, zeros
        // or no monitor list.
        var memory = Memory();
        var display = PrimaryDisplay();
        var mode = CurrentMode(display?.DeviceName);
        // CapturedAtUtc uses the round-trip "O" format, and the process list stays empty because
        // this snapshot describes the machine only.
        return new ClientProcessListSnapshot(
            Environment.MachineName, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), "", "",
            CpuName(), display?.DeviceString.Trim() ?? "", "", "", "", 0, new List<ClientProcessSnapshot>(),
            DeviceName: Environment.MachineName,
            TotalMemoryBytes: memory is { } m ? (long)m.TotalPhys : 0,
            AvailableMemoryBytes: memory is { } a ? (long)a.AvailPhys : 0,
            MemoryUsagePercent: memory?.MemoryLoad ?? 0,
            Monitors: mode is { } d
                ? new[] { new ClientMonitorHardwareSnapshot(ResolutionWidth: d.PelsWidth, ResolutionHeight: d.PelsHeight, Frequency: d.DisplayFrequency) }
                : null);
    }

    /// <summary>
    /// The identity with fresh readings from one run of the hardware probe (003); readings the
    /// probe did not print stay 0, which the game counters treat as unmeasured.
    /// </summary>
    public static ClientProcessListSnapshot CaptureGamePerformanceSensors(ClientProcessListSnapshot identity)
    {
        // Runs the probe once per call. On any probe failure the dictionary is empty and every
        // reading below becomes 0.
        var values = RunProbe();
        // The dictionary is ordinal, so keys must match the probe's output names exactly,
        // including case.
        double Value(string key) => values.TryGetValue(key, out var v) ? v : 0;
        return identity with
        {
            CapturedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            CpuTemperatureC = Value("cpuTemperatureC"),
            CpuUsagePercent = Value("cpuUsagePercent"),
            CpuClockMhz = Value("cpuClockMhz"),
            CpuPowerW = Value("cpuPowerW"),
            GpuCoreTemperatureC = Value("gpuCoreTemperatureC"),
            GpuMemoryTemperatureC = Value("gpuMemoryTemperatureC"),
            GpuUsagePercent = Value("gpuUsagePercent"),
            GpuMemoryUsedGb = Value("gpuMemoryUsedGb"),
            GpuMemoryTotalGb = Value("gpuMemoryTotalGb"),
            GpuPowerW = Value("gpuPowerW")
        };
    }

    /// <summary>The primary monitor's refresh rate and the memory load, each null when unreadable.</summary>
    public static (double? RefreshHz, double? RamPercent) CaptureGamePerformanceForegroundMetrics(int processId)
    {
        // Windows uses a refresh rate of 0 or 1 for the hardware default, so only values above 1
        // are returned as a rate.
        var mode = CurrentMode(PrimaryDisplay()?.DeviceName);
        return (mode is { DisplayFrequency: > 1 } d ? d.DisplayFrequency : null,
            Memory() is { } m ? m.MemoryLoad : null);
    }

    private static Dictionary<string, double> RunProbe()
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        // An empty or nonexistent probe path gives no readings instead of an error.
        var executable = HardwareProbeRuntime.GetExecutablePath();
        if (executable.Length == 0 || !File.Exists(executable)) return values;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            });
            if (process is null) return values;
            // Reading starts before waiting, so the probe cannot stall on a full output pipe while
            // WaitForExit blocks.
            var output = process.StandardOutput.ReadToEndAsync();
            // After 15 seconds the probe is killed and its output discarded; killing a process
            // that has already exited is ignored.
            if (!process.WaitForExit(15000))
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                return values;
            }
            foreach (var line in output.Result.Split('\n'))
            {
                // A line such as "cpuUsagePercent=37.5" stores 37.5. The split limit of 2 keeps
                // any later "=" in the value, and Trim strips a trailing carriage return.
                // Unparsable values are skipped, and a repeated key keeps its last value.
                var parts = line.Trim().Split(new[] { '=' }, 2);
                if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    values[parts[0]] = value;
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
        }
        return values;
    }

    private static MemoryStatusEx? Memory()
    {
        try
        {
            // GlobalMemoryStatusEx needs Length set to the struct size before it fills the rest.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? status : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    private static DisplayDevice? PrimaryDisplay()
    {
        try
        {
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            // Walks adapters from index 0 until the call fails and returns the first one flagged
            // primary, or null if none is.
            for (var i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                if ((device.StateFlags & PrimaryDevice) != 0) return device;
                // Size is set again before the next call so the API keeps seeing the struct size
                // it expects.
                device.Size = Marshal.SizeOf<DisplayDevice>();
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return null;
    }

    private static DevMode? CurrentMode(string? deviceName)
    {
        try
        {
            // The size field must be set for the call to accept the struct; a null device name, as
            // when no primary adapter was found, queries the current display device.
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            return EnumDisplaySettings(deviceName, CurrentSettings, ref mode) ? mode : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    private static string CpuName()
    {
        try
        {
            // Processor 0's name stands for the CPU; a missing key or value gives an empty string.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return "";
        }
    }
}
