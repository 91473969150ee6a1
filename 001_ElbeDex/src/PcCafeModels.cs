/*
 * Two immutable records carry IoT climate setup data: one for a reported setup issue, one for a
 * preview summarizing the climate rule and its actions.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ElbeDex;

/// <summary>
/// An issue counts as blocking unless a caller passes false, and Topic and Target default to empty
/// strings.
/// </summary>
public sealed record IotClimateSetupIssue(
    string Message,
    bool IsBlocking = true,
    string Section = "설정",
    string Topic = "",
    string Target = "");

/// <summary>
/// TargetTemperature is nullable, so a preview can hold no target temperature.
/// </summary>
public sealed record IotClimateSetupPreview(
    bool HasClimateRule,
    int SeatLinkedUnitCount,
    string AirMode,
    double? TargetTemperature,
    List<string> AuxiliaryActions,
    string Summary);
