/*
 * Immutable record of how many items a cash-flow recalculation updated and skipped.
 */
#nullable enable

namespace ElbeDex;

public sealed record CashVaultShiftCashFlowRecalculationResult(
    int UpdatedCount,
    int SkippedCount);
