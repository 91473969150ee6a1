/*
 * Immutable outcome of a cleanup run: success flag, cleaned and skipped counts, message.
 */
namespace ElbeDex;

public sealed record DormantMemberCleanupRunResult(bool Success, int CleanedCount, int SkippedCount = 0, string Message = "");
