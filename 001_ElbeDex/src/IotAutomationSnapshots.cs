using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Serializable automation sequence shown by Settings, Tray, and Dashboard.
/// </summary>
public sealed record IotAutomationSequenceSnapshot(
    string SequenceId,
    string Name,
    IReadOnlyList<IotAutomationStepSnapshot>? Steps = null,
    bool ScheduleEnabled = false,
    string ExecuteAtLocalTime = "",
    bool RepeatDaily = true,
    string ExecuteOnLocalDate = "",
    string UpdatedAtUtc = "",
    string ScheduleMode = "",
    int ExecuteAtMinuteOfHour = 0,
    string ConditionSensorDeviceId = "",
    string ConditionSensorName = "",
    string ConditionComparison = "",
    double ConditionThresholdCelsius = 28,
    int ConditionCooldownMinutes = 30,
    IReadOnlyList<IotAutomationConditionSnapshot>? Conditions = null,
    string ConditionMatchMode = "");

/// <summary>
/// Persisted formula automation settings synchronized across Settings, Tray, and Dashboard.
/// </summary>
public sealed record IotAutomationSettingsSnapshot(
    IReadOnlyList<IotAutomationSequenceSnapshot>? Sequences = null,
    int Revision = 0,
    string UpdatedAtUtc = "");

/// <summary>
/// Durable run history with timestamps so automation status stays source-of-truth
/// across consumers after process restarts.
/// </summary>
public sealed record IotAutomationRunRecordSnapshot(
    string SequenceId,
    string RunId = "",
    string Trigger = "",
    string Status = "",
    int LastStepIndex = 0,
    string LastError = "",
    string StartedAtUtc = "",
    string EndedAtUtc = "",
    string LastScheduleRunLocalDate = "",
    string LastConditionFiredAtUtc = "");
