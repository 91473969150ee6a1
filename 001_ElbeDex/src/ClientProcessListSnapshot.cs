/*
 * Holds one captured state of a client PC as a positional record: its identity, foreground window,
 * process list and hardware readings, with several measurements kept in both text and numeric
 * form.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The first eleven parameters are required. The rest default to empty strings, zero or null, so an
/// omitted numeric reading looks the same as a real zero. Record equality compares the list members
/// by reference, and nothing ties TotalProcessCount to Processes.Count.
/// </summary>
public sealed record ClientProcessListSnapshot(
    string PcNumber,
    string CapturedAtUtc,
    string ForegroundProcessName,
    string ForegroundWindowTitle,
    string CpuName,
    string GpuDeviceName,
    string CpuTemperatureText,
    string GpuTemperatureText,
    string LanSpeedText,
    int TotalProcessCount,
    List<ClientProcessSnapshot> Processes,
    string DeviceName = "",
    string PcUserName = "",
    string MemoryUsageText = "",
    double MemoryUsagePercent = 0,
    long TotalMemoryBytes = 0,
    long AvailableMemoryBytes = 0,
    string NetworkAdapterName = "",
    string NetworkUsageText = "",
    long NetworkReceivedBytesPerSecond = 0,
    long NetworkSentBytesPerSecond = 0,
    string NetworkTemperatureText = "",
    double CpuUsagePercent = 0,
    double CpuClockMhz = 0,
    double CpuPowerW = 0,
    double GpuUsagePercent = 0,
    double GpuMemoryUsedGb = 0,
    double GpuMemoryTotalGb = 0,
    double GpuPowerW = 0,
    ClientMainboardHardwareSnapshot? Mainboard = null,
    IReadOnlyList<ClientDiskHardwareSnapshot>? Disks = null,
    IReadOnlyList<ClientMonitorHardwareSnapshot>? Monitors = null,
    double GpuCoreTemperatureC = 0,
    double GpuCoreMaxTemperatureC = 0,
    double GpuMemoryTemperatureC = 0,
    double GpuMemoryMaxTemperatureC = 0,
    string MemoryModelName = "",
    IReadOnlyList<ClientMemoryModuleHardwareSnapshot>? MemoryModules = null,
    double CpuTemperatureC = 0,
    double CpuMaxTemperatureC = 0,
    ClientBatterySnapshot? Battery = null,
    string StableLanSpeedText = "",
    string GpuHardwareId = "");
