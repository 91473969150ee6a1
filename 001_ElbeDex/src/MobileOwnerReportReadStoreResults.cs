/*
 * Immutable records hold a sales report for a period: summary totals, counts and a peak-hour text,
 * with optional per-hour sales and utilization figures.
 */
namespace ElbeDex;

public sealed record MobileOwnerSalesSummary(
    string PeriodKey,
    string Title,
    string StartLocalDate,
    string EndLocalDate,
    int TotalSalesAmount,
    int PcSalesAmount,
    int ProductSalesAmount,
    int CardSalesAmount,
    int AccountTransferSalesAmount,
    int CashSalesAmount,
    int RefundCancelAmount,
    int VisitorCount,
    string PeakHourText);

public sealed record MobileOwnerDailySalesSummary(
    string LocalDate,
    int TotalSalesAmount,
    int CardSalesAmount,
    int AccountTransferSalesAmount,
    int CashSalesAmount);

public sealed record MobileOwnerHourlyMetric(
    int Hour,
    string HourLabel,
    int TotalSalesAmount,
    double UtilizationPercent);

/// <summary>
/// HourlyMetrics defaults to null, not an empty list, so readers must check for null before
/// iterating.
/// </summary>
public sealed record MobileOwnerSalesReport(
    MobileOwnerSalesSummary Summary,
    IReadOnlyList<MobileOwnerHourlyMetric>? HourlyMetrics = null);
