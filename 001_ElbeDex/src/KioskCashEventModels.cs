/*
 * Immutable records describing kiosk cash-device events and how they are looked up by page: one
 * snapshot per event, a request naming the kiosk, a UTC range, device and event kinds and a page,
 * and a result holding one page of snapshots with totals.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record KioskCashEventSnapshot(
    string EventId,
    string KioskId,
    string DeviceKind,
    string EventKind,
    int BillAmount,
    int CountDelta,
    string CreatedAtUtc)
{
    public int AmountDelta { get; init; }
    /// <summary>
    /// Snapshots built without setting Source report "device".
    /// </summary>
    public string Source { get; init; } = "device";
    public string OperatorName { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public string PaymentId { get; init; } = string.Empty;
    public int PurchaseAmount { get; init; }
    public int CashReceivedAmount { get; init; }
    public int ExpectedChangeAmount { get; init; }
    public int CorrelatedCashInAmount { get; init; }
    public int CorrelatedCashOutAmount { get; init; }
    public bool HasCorrelatedCashIn { get; init; }
    public bool HasCorrelatedCashOut { get; init; }
    /// <summary>
    /// Unless set, this is int.MinValue rather than 0, so an unset count stays distinguishable from
    /// a real zero.
    /// </summary>
    public int ResultingCount { get; init; } = int.MinValue;
    public string RecordedAtUtc { get; init; } = string.Empty;
}

/// <summary>
/// SearchText is optional and defaults to an empty string when callers omit it.
/// </summary>
public sealed record KioskCashEventQueryRequest(
    string KioskId,
    string StartAtUtc,
    string EndAtUtc,
    string DeviceKind,
    string EventKind,
    int Page,
    int PageSize,
    string SearchText = "");

public sealed record KioskCashEventQueryResult(
    IReadOnlyList<KioskCashEventSnapshot> Events,
    int TotalCount,
    int Page,
    int PageSize,
    int InAmount,
    int OutAmount)
{
    public int PurchaseAmount { get; init; }
    public string LastRefillAtUtc { get; init; } = string.Empty;
    public string LastCollectAtUtc { get; init; } = string.Empty;
}
