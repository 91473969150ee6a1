using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// A network interface as reported over SNMP. Rates are derived from two polls.
/// </summary>
public sealed record SnmpInterfaceStatus(
    int IfIndex,
    string Name,
    string Alias,
    bool IsWan,
    string OperStatus,
    bool AdminUp,
    double SpeedMbps,
    double? LastChangeSecondsAgo,
    double? DownBytesPerSecond,
    double? UpBytesPerSecond,
    double? ErrorsPerMinute,
    string Address);

/// <summary>
/// pf's counters, as reported over SNMP. Rates are per-second, diffed between polls.
/// </summary>
public sealed record SnmpPfStatus(
    bool? Running,
    long? States,
    long? StatesLimit,
    double? NewStatesPerSecond,
    double? WanBlockedPerSecond,
    long? MemDropRecent5m)
{
    /// <summary>States as a percentage of the limit.</summary>
    public double? StatesPercent =>
        States is >= 0 and var s && StatesLimit is > 0 and var l ? s * 100.0 / l : null;
}

/// <summary>One watched process and whether it is running.</summary>
public sealed record SnmpWatchedProcess(string Name, bool Running);

/// <summary>Host resources as reported over SNMP.</summary>
public sealed record SnmpHostStatus(
    double? CpuPercent,
    IReadOnlyList<double> CoreLoads,
    double? MemoryPercent,
    string MemorySource,
    double? DiskPercent,
    double? SwapPercent,
    double? Load1,
    int? Processes,
    IReadOnlyList<SnmpWatchedProcess> ProcessesWatched);
