/*
 * Declares immutable records that carry requests and results for process-kill, seat-power and
 * IoT-device-control commands, with result timestamps kept as strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

#pragma warning disable CS0618

namespace ElbeDex;

/// <summary>
/// Both values have defaults, so a request may carry only an id, only a name, or neither.
/// </summary>
public sealed record PublicApiProcessKillRequest(int ProcessId = 0, string? ProcessName = null);

/// <summary>
/// The record accepts any action string and checks no allowed values.
/// </summary>
public sealed record MobileOwnerSeatPowerCommandRequest(string Action);
public sealed record MobileOwnerSeatPowerCommandResult(
    bool Success,
    string PcNumber,
    string Action,
    string Message,
    string RequestedAtUtc);

/// <summary>
/// Device defaults to null, so a result can be built without a device snapshot.
/// </summary>
public sealed record MobileOwnerIotDeviceControlResult(
    bool Success,
    string DeviceId,
    string Action,
    string Message,
    string ExecutedAtUtc,
    MobileOwnerIotDeviceSnapshot? Device = null);
