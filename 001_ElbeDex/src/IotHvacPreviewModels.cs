/*
 * Immutable records describe an HVAC preview: the input conditions, a request that bundles them
 * with settings snapshots, seat context, RF remote profiles and local time, and the resulting
 * flow.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Callers that omit the trailing parameters get air off, zero current units and the current seat
/// snapshot.
/// </summary>
public sealed record HvacPreviewInput(
    int Month,
    double? IndoorTemperature,
    double? OutdoorTemperature,
    int GuestCount,
    HvacPreviewAirState CurrentAirState = HvacPreviewAirState.Off,
    int CurrentAcUnits = 0,
    HvacPreviewSeatPattern SeatPattern = HvacPreviewSeatPattern.CurrentSnapshot);

public sealed record HvacPreviewRequest(
    HvacPreviewInput Input,
    IotClimateAutomationSettingsSnapshot Climate,
    IotIntegrationSettingsSnapshot Integration,
    HvacSeatContext SeatContext,
    IReadOnlyList<RfRemoteProfileSnapshot> RfProfiles,
    DateTimeOffset NowLocal);

public sealed record HvacPreviewFlow(
    string AirMode,
    double? SourceTemperature,
    double? TargetTemperature,
    string? RuleId,
    int? MinOccupiedSeats,
    int? MaxOccupiedSeats,
    int OccupiedSeatCount,
    int RequestedUnits,
    int AvailableUnits,
    int SelectedUnits,
    bool RetainsCurrentOperation = false,
    double? LearnedUnitCount = null)
{
    /// <summary>
    /// Compares only the two counts, so requesting 3 units with 2 available gives true, while 2
    /// with 2 gives false.
    /// </summary>
    public bool IsCapped => RequestedUnits > AvailableUnits;
}
