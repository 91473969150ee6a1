/*
 * Positional record that bundles climate automation status: mode, seat counts, source, target and
 * indoor temperatures with their text forms, per-device snapshots, and timestamps held as strings.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Record equality compares the two lists by reference, so snapshots with equal list contents but
/// separate list instances are unequal. Callers may omit the last three parameters, which then
/// default to empty text and a null indoor temperature.
/// </summary>
public sealed record IotClimateAutomationStatusSnapshot(
    bool IsEnabled,
    bool IsActive,
    string Mode,
    string ModeDisplayName,
    int OccupiedSeatCount,
    int StabilizedSeatCount,
    double? SourceTemperatureCelsius,
    string SourceTemperatureText,
    double? TargetTemperatureCelsius,
    string TargetTemperatureText,
    string AirMode,
    string AirModeDisplayName,
    int DesiredSeatLinkedUnitCount,
    int ActiveSeatLinkedUnitCount,
    List<string> ActiveDeviceNames,
    List<IotClimateAutomationDeviceStatusSnapshot> Devices,
    string Summary,
    string StabilityText,
    string LearningText,
    string LastEvaluatedAtUtc,
    string LastCommandAtUtc,
    string NextChangeEligibleAtUtc,
    string LastError = "",
    double? IndoorTemperatureCelsius = null,
    string IndoorTemperatureText = "");
