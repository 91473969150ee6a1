/*
 * Snapshot of run progress: completed and total command counts, the current profile, and an
 * optional button and outcome.
 */
namespace ElbeDex;

public sealed record RfIntegratedControlProgress(
    int CompletedCommandCount,
    int TotalCommandCount,
    string ProfileId,
    string ProfileName,
    string? ButtonId,
    string? ButtonLabel,
    RfIntegratedControlOutcome? Outcome,
    string Message);
