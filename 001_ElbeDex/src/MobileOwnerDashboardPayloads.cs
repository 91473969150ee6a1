/*
 * Defines the owner dashboard snapshot record and a helper that copies a snapshot with its
 * past-period sales removed. Yesterday, week and month summaries are zeroed, and the monthly daily
 * sales, sales reports and account-transfer charge lists become empty. Today's sales, seats,
 * connectivity, logs and the other fields carry over unchanged through the record's `with` copy.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Every parameter after LatestSystemLogs defaults to null, so callers may leave those sections
/// out.
/// </summary>
public sealed record MobileOwnerDashboardSnapshot(
    string StoreId,
    string StoreName,
    string GeneratedAtUtc,
    MobileOwnerSalesSummary TodaySales,
    MobileOwnerSalesSummary YesterdaySales,
    MobileOwnerSalesSummary MonthSales,
    MobileOwnerSeatUsageSummary SeatUsage,
    MobileOwnerPcConnectivitySummary PcConnectivity,
    MobileOwnerKioskStatusSnapshot KioskStatus,
    IReadOnlyList<MobileOwnerLogItem> LatestSystemLogs,
    MobileOwnerSalesSummary? WeekSales = null,
    IReadOnlyList<MobileOwnerDailySalesSummary>? MonthDailySales = null,
    IReadOnlyList<MobileOwnerSeatSnapshot>? Seats = null,
    IReadOnlyList<MobileOwnerHourlyMetric>? TodayHourlyMetrics = null,
    IReadOnlyList<MobileOwnerSalesReport>? DailySalesReports = null,
    IReadOnlyList<MobileOwnerSalesReport>? WeeklySalesReports = null,
    IReadOnlyList<MobileOwnerAccountTransferChargeItem>? AccountTransferCharges = null,
    IReadOnlyList<MobileOwnerProductOrderItem>? ProductOrders = null,
    IReadOnlyList<MobileOwnerIotDeviceSnapshot>? IotDevices = null,
    MobileOwnerDashboardInsights? Insights = null);

public static class MobileOwnerDashboardPayloads
{
    /// <summary>
    /// Returns a new snapshot and leaves the input record untouched; a null WeekSales comes back as
    /// a zeroed, non-null summary.
    /// </summary>
    public static MobileOwnerDashboardSnapshot WithoutHistoricalSales(MobileOwnerDashboardSnapshot dashboard)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        return dashboard with
        {
            YesterdaySales = WithoutAmounts(dashboard.YesterdaySales, "yesterday", "어제 매출"),
            MonthSales = WithoutAmounts(dashboard.MonthSales, "month", "이번달 매출"),
            WeekSales = WithoutAmounts(dashboard.WeekSales, "week", "주간 매출"),
            MonthDailySales = Array.Empty<MobileOwnerDailySalesSummary>(),
            DailySalesReports = Array.Empty<MobileOwnerSalesReport>(),
            WeeklySalesReports = Array.Empty<MobileOwnerSalesReport>(),
            AccountTransferCharges = Array.Empty<MobileOwnerAccountTransferChargeItem>()
        };
    }

    private static MobileOwnerSalesSummary WithoutAmounts(
        MobileOwnerSalesSummary? summary,
        string periodKey,
        string title)
    {
        // A missing summary becomes a placeholder with the given period key and title and every
        // amount zero or empty.
        var resolved = summary ?? new MobileOwnerSalesSummary(periodKey, title, string.Empty, string.Empty, 0, 0, 0, 0, 0, 0, 0, 0, string.Empty);
        return resolved with
        {
            PeriodKey = string.IsNullOrWhiteSpace(resolved.PeriodKey) ? periodKey : resolved.PeriodKey,
            Title = string.IsNullOrWhiteSpace(resolved.Title) ? title : resolved.Title,
            TotalSalesAmount = 0,
            PcSalesAmount = 0,
            ProductSalesAmount = 0,
            CardSalesAmount = 0,
            AccountTransferSalesAmount = 0,
            CashSalesAmount = 0,
            RefundCancelAmount = 0,
            VisitorCount = 0,
            PeakHourText = string.Empty
        };
    }
}
