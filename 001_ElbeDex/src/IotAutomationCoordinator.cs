/*
 * Immutable records hold automation state as plain values: device suspensions with their release
 * conditions, stored run history, a live run's progress and one condition's reading. Timestamps
 * are strings, and optional fields default to empty strings, zero, false or null lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Only DeviceId is required, so a suspension built from it alone has a null ReleaseConditions
/// list.
/// </summary>
public sealed record IotAutomationSuspensionSnapshot(
    string DeviceId,
    string DeviceName = "",
    string SequenceId = "",
    string SequenceName = "",
    string StepId = "",
    string StartedAtUtc = "",
    string ExpiresAtUtc = "",
    IReadOnlyList<IotAutomationConditionSnapshot>? ReleaseConditions = null,
    string ReleaseMatchMode = "");

public sealed record IotAutomationSuspensionStateSnapshot(
    IReadOnlyList<IotAutomationSuspensionSnapshot>? Suspensions = null,
    string UpdatedAtUtc = "");

public sealed record IotAutomationRunStateSnapshot(
    IReadOnlyList<IotAutomationRunRecordSnapshot>? Records = null,
    string UpdatedAtUtc = "");

public sealed record IotAutomationLiveRunSnapshot(
    string SequenceId,
    string RunId,
    string Trigger,
    int CurrentStepIndex,
    int TotalStepCount,
    string CurrentStepText,
    string StartedAtUtc,
    string WaitUntilUtc = "");

/// <summary>
/// CurrentCelsius is nullable, so a reading with no current value still carries its threshold and
/// comparison, and IsSatisfied defaults to false.
/// </summary>
public sealed record IotAutomationConditionReadingSnapshot(
    string ConditionId,
    string SourceKind = "",
    string SensorName = "",
    double? CurrentCelsius = null,
    double ThresholdCelsius = 0,
    string Comparison = "",
    bool IsSatisfied = false,
    string Message = "");
