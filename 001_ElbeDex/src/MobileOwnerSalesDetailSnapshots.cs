/*
 * Immutable records hold sales snapshots for one local day or a date range, each wrapping a sales
 * report, with dates and timestamps kept as strings.
 */
namespace ElbeDex;

/// <summary>
/// AccountTransferCharges defaults to null when omitted, not to an empty list.
/// </summary>
public sealed record MobileOwnerDailySalesDetailSnapshot(
    string StoreId,
    string StoreName,
    string GeneratedAtUtc,
    string LocalDate,
    MobileOwnerSalesReport Report,
    IReadOnlyList<MobileOwnerAccountTransferChargeItem>? AccountTransferCharges = null);

/// <summary>
/// DailySales likewise defaults to null when not supplied.
/// </summary>
public sealed record MobileOwnerSalesPeriodDetailSnapshot(
    string StoreId,
    string StoreName,
    string GeneratedAtUtc,
    string PeriodKey,
    string AnchorLocalDate,
    string StartLocalDate,
    string EndLocalDate,
    MobileOwnerSalesReport Report,
    IReadOnlyList<MobileOwnerDailySalesSummary>? DailySales = null);

public sealed record MobileOwnerAccountTransferChargeItem(
    string ChargeId,
    string LocalDate,
    string PurchasedAtLocal,
    string MemberName,
    string MemberId,
    string GuestNumber,
    string SeatNumber,
    string PlanName,
    int Amount,
    int GrantedMinutes,
    string PaymentMethod);
