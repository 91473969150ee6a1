/*
 * Holds one PC's current CPU, GPU and RAM descriptions with their capture and update times.
 */
namespace ElbeDex;

/// <summary>
/// The registered fields, change flag and summary are optional, defaulting to empty strings and
/// false.
/// </summary>
public sealed record ClientHardwareInventorySnapshot(
    string PcNumber,
    string CpuName,
    string GpuDeviceName,
    string RamSummary,
    string CapturedAtUtc,
    string UpdatedAtUtc,
    string RegisteredCpuName = "",
    string RegisteredGpuDeviceName = "",
    string RegisteredRamSummary = "",
    string RegisteredAtUtc = "",
    string ChangedAtUtc = "",
    bool HasHardwareChange = false,
    string ChangeSummary = "");
