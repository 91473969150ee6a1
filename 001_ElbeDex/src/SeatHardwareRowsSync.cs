/*
 * Immutable records for a seat's stored hardware snapshot, one logged component change, and a
 * write that bundles a profile with its changes.
 */
namespace ElbeDex;

public sealed record SeatHardwareRow(
    string AgentId,
    string PcNumber,
    string PcName,
    string Mac,
    SeatHardwareProfile Profile,
    DateTime FirstSeenAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// One component's before and after values, with an optional confirmation time.
/// </summary>
public sealed record SeatHardwareChangeRow(
    long ChangeId,
    string AgentId,
    string PcNumber,
    DateTime DetectedAtUtc,
    string Component,
    string Before,
    string After,
    DateTime? ConfirmedAtUtc);

/// <summary>
/// A profile plus its change list, stamped with one UTC time.
/// </summary>
public sealed record SeatHardwareWrite(
    string PcNumber,
    string PcName,
    SeatHardwareProfile Profile,
    IReadOnlyList<SeatHardwareChange> Changes,
    DateTime AtUtc);
