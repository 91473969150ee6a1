/*
 * Immutable records for a vault shift's detail view: the shift itself, the basis of its starting
 * ledger with base snapshot and amounts, the start-ledger entries and the shift's cash entries.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CashVaultLedgerBasisSnapshot(
    string BaseSnapshotAtUtc,
    string BaseSnapshotKind,
    string BaseSnapshotStaffName,
    int BaseSnapshotAmount,
    int EntriesNetAmount,
    int ExpectedAmount);

public sealed record CashVaultShiftDetailSnapshot(
    CashVaultShiftSnapshot Shift,
    CashVaultLedgerBasisSnapshot StartLedgerBasis,
    IReadOnlyList<CashVaultEntrySnapshot> StartLedgerEntries,
    IReadOnlyList<CashVaultEntrySnapshot> ShiftCashEntries)
{
    /// <summary>
    /// Optional list properties default to empty arrays, so an initializer that omits them still
    /// gives non-null, enumerable lists.
    /// </summary>
    public IReadOnlyList<CashVaultShiftSnapshot> IntermediateSnapshots { get; init; } = Array.Empty<CashVaultShiftSnapshot>();

    public IReadOnlyList<CashVaultEntrySnapshot> ExcludedCashEntries { get; init; } = Array.Empty<CashVaultEntrySnapshot>();

    public IReadOnlyList<CounterPaymentSnapshot> ShiftPayments { get; init; } = Array.Empty<CounterPaymentSnapshot>();

    public int ExcludedKioskPaymentCount { get; init; }

    public bool PaymentHistoryAvailable { get; init; }

    public string PaymentHistoryMessage { get; init; } = string.Empty;

    /// <summary>
    /// The end time is kept as a string and is empty unless set.
    /// </summary>
    public string DetailEndAtUtc { get; init; } = string.Empty;
}
