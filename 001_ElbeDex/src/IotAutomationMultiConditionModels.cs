/*
 * Immutable records that carry the condition state and overall status of automations, plus the
 * responses to listing and run requests. Two exceptions derive from InvalidOperationException, so
 * a handler that catches that base type also catches them.
 */
namespace ElbeDex;
using System;
using System.Collections.Generic;

/// <summary>
/// Every member except SequenceId is optional, so a snapshot can be built from the id alone;
/// CurrentCelsius stays null when no reading is supplied.
/// </summary>
public sealed record IotAutomationConditionStateSnapshot(
    string SequenceId,
    string SensorName = "",
    double? CurrentCelsius = null,
    double ThresholdCelsius = 0,
    string Comparison = "",
    bool IsSatisfied = false,
    string Message = "",
    string CheckedAtUtc = "",
    string MatchMode = "",
    IReadOnlyList<IotAutomationConditionReadingSnapshot> Readings = null);

/// <summary>
/// Each list defaults to null rather than an empty list, so readers need a null check before
/// iterating.
/// </summary>
public sealed record IotAutomationStatusSnapshot(
    IReadOnlyList<IotAutomationLiveRunSnapshot> RunningSequences = null,
    IReadOnlyList<IotAutomationRunRecordSnapshot> LastRuns = null,
    string UpdatedAtUtc = "",
    IReadOnlyList<IotAutomationConditionStateSnapshot> ConditionStates = null,
    IReadOnlyList<IotAutomationSuspensionSnapshot> Suspensions = null);

public sealed record IotAutomationSequenceListResponse(
    IotAutomationSettingsSnapshot Settings,
    IotAutomationStatusSnapshot Status,
    bool SupportsMultiCondition = false);

public sealed record IotAutomationRunActionResponse(
    bool Accepted,
    string SequenceId,
    string RunId,
    string Status,
    string Message,
    IotAutomationStatusSnapshot CurrentStatus = null);

public sealed class IotAutomationSaveConflictException : InvalidOperationException
{
    /// <summary>
    /// IsRevisionConflict tells a revision mismatch apart from other save conflicts, so callers can
    /// react to each differently.
    /// </summary>
    public IotAutomationSaveConflictException(string message, bool isRevisionConflict) : base(message)
    {
        IsRevisionConflict = isRevisionConflict;
    }

    public bool IsRevisionConflict { get; }
}

public sealed class IotAutomationServerTooOldException : InvalidOperationException
{
    public IotAutomationServerTooOldException(string message) : base(message)
    {
    }
}
