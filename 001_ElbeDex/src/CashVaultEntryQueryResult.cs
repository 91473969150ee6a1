/*
 * Immutable page of vault entries, with total count, paging values and in and out amounts.
 */
#nullable enable
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CashVaultEntryQueryResult(
    IReadOnlyList<CashVaultEntrySnapshot> Entries,
    int TotalCount,
    int Page,
    int PageSize,
    int InAmount,
    int OutAmount);
