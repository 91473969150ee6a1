/*
 * Immutable record bundling order snapshots with an optional preparation status, which defaults to
 * null.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record ProductOrderHistorySnapshot(
    IReadOnlyList<ProductOrderRecordSnapshot> Orders,
    ProductOrderPreparationStatusSnapshot? PreparationStatus = null);
