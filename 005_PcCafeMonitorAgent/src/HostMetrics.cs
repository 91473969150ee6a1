/*
 * Gathers a host snapshot of CPU load, memory load, a merged drive list and the caller's seat
 * counts. CPU comes from deltas between successive Windows system-time samples, so the first call
 * reports 0. The local drive list is enumerated again at most once a minute and then merged with
 * two network-disk sources. Build holds one lock, so only one caller at a time updates the CPU
 * baseline and the drive cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

internal static class HostMetrics
{
    /// <summary>
    /// Counters from the last successful sample; kernel and user both being zero means no baseline
    /// exists yet.
    /// </summary>
    private static long _lastIdle;
    private static long _lastKernel;
    private static long _lastUser;
    private static double _lastCpuPercent;
    /// <summary>
    /// MinValue makes the first Drives call enumerate instead of returning the empty cache.
    /// </summary>
    private static DateTime _drivesAtUtc = DateTime.MinValue;
    private static JsonArray _drives = [];

    private static readonly object Gate = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(
        out FILETIME lpIdleTime,
        out FILETIME lpKernelTime,
        out FILETIME lpUserTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    public static JsonObject Build(int seatsOnline, int seatsTotal)
    {
        lock (Gate)
        {
            return new JsonObject
            {
                ["cpuPercent"] = Math.Round(SampleCpu(), 1),
                ["memoryPercent"] = MemoryPercent(),
                ["drives"] = CombinedDrives(),
                ["seatsOnline"] = seatsOnline,
                ["seatsTotal"] = seatsTotal,
            };
        }
    }

    private static JsonArray CombinedDrives()
    {
        // A JsonNode can have only one parent, so the cached array is cloned before entries are
        // added and before Build attaches it.
        var drives = (JsonArray)Drives().DeepClone();
        foreach (var network in NetworkDriveMetrics.Snapshot())
        {
            // Earlier sources win on a repeated letter (local drives, then NetworkDriveMetrics,
            // then ForePatchGameReader), and the comparison is case-sensitive. Nothing is added
            // once the list holds 26 entries.
            if (drives.Count >= 26 || drives.Any(d =>
                string.Equals(d?["letter"]?.ToString(), network?["letter"]?.ToString(), StringComparison.Ordinal)))
            {
                continue;
            }
            drives.Add(network?.DeepClone());
        }
        foreach (var network in ForePatchGameReader.NetworkDisks())
        {
            if (drives.Count >= 26 || drives.Any(d =>
                string.Equals(d?["letter"]?.ToString(), network?["letter"]?.ToString(), StringComparison.Ordinal)))
            {
                continue;
            }
            drives.Add(network?.DeepClone());
        }
        return drives;
    }

    private static double SampleCpu()
    {
        // Off Windows, or when the call fails, the previous percentage is repeated.
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user))
        {
            return _lastCpuPercent;
        }
        var idleValue = ToLong(idle);
        var kernelValue = ToLong(kernel);
        var userValue = ToLong(user);
        if (_lastKernel != 0 || _lastUser != 0)
        {
            // Kernel time includes idle time. Deltas of kernel 1000, user 500 and idle 600 give
            // busy 900 out of 1500, which is 60 percent.
            var busy = (kernelValue - _lastKernel) + (userValue - _lastUser) - (idleValue - _lastIdle);
            var total = (kernelValue - _lastKernel) + (userValue - _lastUser);
            // A zero interval keeps the last value instead of dividing by zero.
            if (total > 0)
            {
                _lastCpuPercent = Math.Clamp(busy * 100.0 / total, 0, 100);
            }
        }
        _lastIdle = idleValue;
        _lastKernel = kernelValue;
        _lastUser = userValue;
        return _lastCpuPercent;
    }

    private static double MemoryPercent()
    {
        // dwLength must hold the struct size before the call. The method returns 0 off Windows or
        // when the call fails.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : 0;
    }

    private static JsonArray Drives()
    {
        var now = DateTime.UtcNow;
        if (now - _drivesAtUtc < TimeSpan.FromSeconds(60))
        {
            return _drives;
        }
        var drives = new JsonArray();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType is not (DriveType.Removable or DriveType.Fixed) ||
                        !drive.IsReady || drive.TotalSize <= 0)
                    {
                        continue;
                    }
                    var firstCharacter = drive.Name.Length > 0 ? drive.Name[..1].ToUpperInvariant() : string.Empty;
                    // Names that do not start with an ASCII letter after uppercasing are skipped.
                    if (firstCharacter.Length != 1 || !char.IsAsciiLetterUpper(firstCharacter[0]))
                    {
                        continue;
                    }
                    // GB means 2^30 bytes. A disk with 500 GiB total and 125 GiB free gives
                    // totalGb 500.0 and usedPercent 75.0.
                    var totalGb = drive.TotalSize / 1073741824.0;
                    var usedPercent = (drive.TotalSize - drive.TotalFreeSpace) * 100.0 / drive.TotalSize;
                    drives.Add(new JsonObject
                    {
                        ["letter"] = firstCharacter,
                        ["usedPercent"] = Math.Round(Math.Clamp(usedPercent, 0, 100), 1),
                        ["totalGb"] = Math.Round(totalGb, 1),
                        ["totalBytes"] = drive.TotalSize,
                        ["freeBytes"] = drive.TotalFreeSpace
                    });
                    if (drives.Count >= 16)
                    {
                        break;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch { }
        // Whatever was gathered is cached for the next 60 seconds, even an empty list after a
        // failed enumeration.
        _drives = drives;
        _drivesAtUtc = now;
        return drives;
    }

    /// <summary>
    /// Joins the two 32-bit halves into one count of 100-nanosecond units; high 1 and low 5 give
    /// 4294967301.
    /// </summary>
    private static long ToLong(FILETIME time) => ((long)time.dwHighDateTime << 32) | time.dwLowDateTime;
}
