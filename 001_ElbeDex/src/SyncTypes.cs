/*
 * Value types that carry a reported hardware profile and its change-history entries.
 */
namespace ElbeDex;

/// <summary>
/// FrameId defaults to an empty string when omitted.
/// </summary>
public readonly record struct SeatHardwareReport(string PcNumber, string PcName, SeatHardwareProfile Profile, string FrameId = "");

/// <summary>변경이력 1건. ConfirmedAtUtc=null은 아직 미확인.</summary>
public sealed record HardwareChangeEntry(long Id, DateTime DetectedAtUtc, string Component, string Before, string After, DateTime? ConfirmedAtUtc);
