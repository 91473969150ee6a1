/*
 * Immutable records hold one device status reading: whether it succeeded, identity text, uptime,
 * module and interface lists, Pf and Host parts, and a list of events.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Times are kept as strings; EndAtUtc stays null and InterfaceIndex zero unless the caller sets
/// them.
/// </summary>
public sealed record SnmpEventSnapshot(
    string Id,
    string AtUtc,
    string Severity,
    string Kind,
    string Title,
    string Detail,
    string Source,
    string? EndAtUtc = null,
    int InterfaceIndex = 0);

/// <summary>
/// Every trailing optional value defaults to null, except SelectedInterfaceIndex, which defaults to
/// zero.
/// </summary>
public sealed record SnmpDeviceStatusSnapshot(
    bool Success,
    string Message,
    string CheckedAtUtc,
    string SysName,
    string SysDescr,
    string ProductText,
    double? UptimeSeconds,
    IReadOnlyList<SnmpModuleStatus> Modules,
    IReadOnlyList<SnmpInterfaceStatus> Interfaces,
    SnmpPfStatus Pf,
    SnmpHostStatus Host,
    IReadOnlyList<SnmpEventSnapshot> Events,
    double? ResponseMs = null,
    string? LastSuccessAtUtc = null,
    ulong? SnmpUptimeTicks = null,
    ulong? DeviceUptimeTicks = null,
    int SelectedInterfaceIndex = 0);
