/*
 * Models a request to kill one process on a PC and its result record; both carry a RequestId.
 */
namespace ElbeDex;

/// <summary>
/// ProcessName is optional and defaults to an empty string.
/// </summary>
public sealed record ClientProcessKillRequest(
    string RequestId,
    string PcNumber,
    int ProcessId,
    string ProcessName = "");

public sealed record ClientProcessKillResultSnapshot(
    string RequestId,
    string PcNumber,
    int ProcessId,
    string ProcessName,
    bool Success,
    string Message,
    string CompletedAtUtc);
