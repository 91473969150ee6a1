/*
 * Immutable records hold the stored form of an RF signal and of a remote button, with the button
 * linking to a signal by matching SignalId text.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Record equality compares the Pulses list by reference, not contents; timestamps stay as strings,
/// and rolling fields default to 8 bits, "xor_checksum" and no mask.
/// </summary>
public sealed record RfSignalSnapshot(
    string SignalId,
    string Name,
    long FrequencyHz,
    List<int> Pulses,
    double? RssiDbm,
    string Notes,
    bool UseRollingCode,
    long RollingStep,
    bool InvertPolarity,
    string CreatedAtUtc,
    string UpdatedAtUtc,
    int RollingFieldBits = 8,
    string RollingMode = "xor_checksum",
    int? RollingXorMask = null);

/// <summary>
/// MappedSeatNumbers defaults to null rather than an empty list, so readers must check for null.
/// </summary>
public sealed record RfRemoteButtonSnapshot(
    string ButtonId,
    string Label,
    string SignalId,
    int Order,
    int BatchControlNumber = 0,
    List<string>? MappedSeatNumbers = null,
    string OccupancyCondition = "",
    bool AutomationTimerEnabled = false,
    int AutomationIntervalSeconds = 0,
    string GuestSeatControlAction = "");
