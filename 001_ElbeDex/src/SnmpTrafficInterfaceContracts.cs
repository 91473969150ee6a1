/*
 * Records for SNMP interface discovery: a host, port and community go in, and a success flag,
 * message and per-interface snapshots come out.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Request for SNMP traffic interface discovery.
/// </summary>
public sealed record SnmpTrafficInterfaceListRequest(
    string Host,
    int Port,
    string Community);

public sealed record SnmpTrafficInterfaceSnapshot(
    int InterfaceIndex,
    string Name,
    string Description,
    string Alias,
    bool IsLikelyWan,
    string DisplayName);

/// <summary>
/// GeneratedAtUtc is a string rather than a DateTime, so whoever builds the snapshot sets its
/// format.
/// </summary>
public sealed record SnmpTrafficInterfaceListSnapshot(
    bool Success,
    string Message,
    string Host,
    int Port,
    IReadOnlyList<SnmpTrafficInterfaceSnapshot> Interfaces,
    string GeneratedAtUtc);
