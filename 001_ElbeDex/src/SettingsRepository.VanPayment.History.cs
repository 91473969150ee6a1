/*
 * Wraps a read-only list of VAN payment transaction snapshots as a single immutable history
 * record.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record VanPaymentTransactionHistorySnapshot(
    IReadOnlyList<VanPaymentTransactionSnapshot> Transactions);
