/*
 * Immutable records carrying a cash vault's current balance and per-shift cash counts, with
 * amounts held as integers and timestamps kept as strings rather than parsed dates.
 */
namespace ElbeDex;

using System.Collections.Generic;

/// <summary>
/// This is a positional record, so its generated equality and deconstruction cover all eight values
/// in the listed order.
/// </summary>
public sealed record CashVaultCurrentBalanceSnapshot(
    int Amount,
    bool HasSnapshot,
    string SnapshotAtUtc,
    string SnapshotKind,
    string SnapshotStaffName,
    int SnapshotAmount,
    int SnapshotDifferenceAmount,
    int EntriesAfterSnapshotAmount);

/// <summary>
/// The generated record equality compares the two IReadOnlyList members by reference, so two
/// snapshots holding equal denominations in different list instances are not equal.
/// </summary>
public sealed record CashVaultShiftSnapshot(
    string ShiftId,
    string StaffName,
    string StartedAtUtc,
    int StartExpectedAmount,
    int StartCountedAmount,
    int StartDifferenceAmount,
    IReadOnlyList<CashVaultDenominationSnapshot> StartDenominations,
    string EndedAtUtc,
    int EndExpectedAmount,
    int EndCountedAmount,
    int EndDifferenceAmount,
    IReadOnlyList<CashVaultDenominationSnapshot> EndDenominations)
{
    /// <summary>
    /// These init-only properties sit outside the positional list, so deconstruction leaves them
    /// out, and they keep these defaults when an object initializer omits them.
    /// </summary>
    public string SnapshotKind { get; init; } = "shift";
    public string ParentShiftId { get; init; } = string.Empty;
    public string StartNote { get; init; } = string.Empty;
    public string EndNote { get; init; } = string.Empty;
    public int ShiftCashInAmount { get; init; }
    public int ShiftCashOutAmount { get; init; }
    public int ShiftCashNetAmount { get; init; }
    public int CountedChangeAmount { get; init; }
    public int CashReconciliationDifferenceAmount { get; init; }
    public string CashReconciledAtUtc { get; init; } = string.Empty;
    public string OperatorKind { get; init; } = "staff";
    public bool EndCountPending { get; init; }
}
