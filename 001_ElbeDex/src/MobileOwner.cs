/*
 * Immutable records for owner data: inventory changes, revision-tagged unmanned schedules, and a
 * sales management report.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Pairs the expected current warehouse stock, display stock and sold-out flag with their new
/// values.
/// </summary>
public sealed record MobileOwnerInventoryUpdate(
    string ProductId,
    int ExpectedWarehouseStock,
    int ExpectedDisplayStock,
    bool ExpectedIsSoldOut,
    int WarehouseStock,
    int DisplayStock,
    bool IsSoldOut,
    string Note);

public sealed record MobileOwnerUnmannedSnapshot(
    string Revision,
    IReadOnlyList<ProductUnmannedScheduleSnapshot> Schedules);

/// <summary>
/// Same shape as the snapshot record.
/// </summary>
public sealed record MobileOwnerUnmannedUpdate(
    string Revision,
    IReadOnlyList<ProductUnmannedScheduleSnapshot> Schedules);

public sealed record MobileOwnerProductRanking(
    string ProductName,
    int Quantity,
    long Amount);

public sealed record MobileOwnerManagementReport(
    string StartLocalDate,
    string EndLocalDate,
    MobileOwnerSalesReport Report,
    IReadOnlyList<MobileOwnerDailySalesSummary> DailySales,
    IReadOnlyList<MobileOwnerProductRanking> ProductRanking)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they stay default
    /// unless set in an object initializer.
    /// </summary>
    public MobileOwnerCustomerReport Customers { get; init; }

    public MobileOwnerPaymentAmounts TimeCharges { get; init; }

    public MobileOwnerPaymentAmounts ProductPurchases { get; init; }
}
