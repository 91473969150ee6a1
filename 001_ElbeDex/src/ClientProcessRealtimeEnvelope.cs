/*
 * Defines one immutable message shape for realtime client traffic, where the required Type string
 * tells which kind of message it is and the optional members carry that kind's payload. Each
 * payload slot defaults to null, false or zero, so a sender fills in only the fields its message
 * uses.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Type is the only positional parameter without a default, so every construction must supply it.
/// As a positional record it compares by value and supports with-expressions.
/// </summary>
public sealed record ClientProcessRealtimeEnvelope(
    string Type,
    string? RequestId = null,
    string? PcNumber = null,
    ClientProcessListSnapshot? Snapshot = null,
    ClientProcessKillRequest? KillRequest = null,
    ClientProcessKillResultSnapshot? KillResult = null,
    RemoteControlPrepareResultSnapshot? RemoteControlPrepareResult = null,
    string? RemoteControlProvider = null,
    string? RemoteControlInputMode = null,
    string? Error = null,
    bool RemoteControlPrepareProgressSupported = false,
    RemoteControlPairingPinRequestSnapshot? RemoteControlPairingPinRequest = null,
    RemoteControlPairingPinResultSnapshot? RemoteControlPairingPinResult = null,
    ClientScreenFrameRequest? ScreenFrameRequest = null,
    ClientScreenFrameSnapshot? ScreenFrame = null,
    ClientVncOpenRequest? VncOpenRequest = null,
    ClientVncOpenResultSnapshot? VncOpenResult = null,
    bool IncludeAllProcesses = false,
    bool IncludeGpuUsage = false,
    bool IncludeHardwareDetails = false,
    bool IncludeMemoryHardware = false,
    int MaxProcesses = 0,
    bool ForceFreshSnapshot = false,
    BatteryCollectionControl? BatteryControl = null,
    PcCheckWireRequest? PcCheckRequest = null,
    PcCheckWireReply? PcCheckReply = null)
{
    /// <summary>
    /// When SensorOnly is false it is left out of the written JSON. Because it is an init property
    /// outside the constructor, it is set with an object initializer or a with-expression, and it
    /// reads back as false when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool SensorOnly { get; init; }
}
