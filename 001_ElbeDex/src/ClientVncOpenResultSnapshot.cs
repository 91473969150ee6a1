/*
 * Immutable result record that keeps Success and Ready as separate flags and stores its timestamp
 * as text.
 */
namespace ElbeDex;

public sealed record ClientVncOpenResultSnapshot(
    string RequestId,
    string PcNumber,
    bool Success,
    bool Ready,
    string Status,
    string Message,
    int Port,
    string CompletedAtUtc);
