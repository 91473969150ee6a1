/*
 * Immutable records carry a seat settlement query's filters and paging in, and return a page of
 * settlement snapshots with an optional period summary, plus charge and order detail rows.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record SeatSettlementSeatChargeDetailSnapshot(
    string SeatType,
    string UsageText,
    int DeductedMinutes,
    int DeductedAmount,
    string RuleText);

/// <summary>
/// The last four values have defaults, so callers may supply only the first seven.
/// </summary>
public sealed record SeatSettlementProductOrderDetailSnapshot(
    string OrderId,
    string OrderedAtUtc,
    string ProductsText,
    int Quantity,
    int Amount,
    string PaymentMethod,
    string StatusText,
    int DeductedMinutes = 0,
    int DeductedAmount = 0,
    bool IsUnpaid = false,
    int UnpaidDueAmount = 0);

public sealed record SeatSettlementDetailQueryRequest(
    string StartAtUtc,
    string EndAtUtc,
    string MemberId,
    string SearchText,
    int Page,
    int PageSize,
    string PcNumber = "",
    bool IncludeSummary = false,
    bool SortOldestFirst = false);

/// <summary>
/// Summary is null unless a value is passed.
/// </summary>
public sealed record SeatSettlementDetailQueryResult(
    IReadOnlyList<SeatSettlementDetailSnapshot> Settlements,
    int TotalCount,
    int Page,
    int PageSize,
    SeatSettlementPeriodSummarySnapshot? Summary = null);
