/*
 * Immutable records for an owner report: payment amounts split by method, per-age-group visit and
 * spending figures gathered into a customer report with return statistics, and input rows for
 * single visits and payments.
 */
namespace ElbeDex;

public sealed record MobileOwnerPaymentAmounts(long TimePayment, long AccountTransfer, long Cash, long Card, long Other)
{
    /// <summary>
    /// Recomputed on every read, so it always matches its parts; for example, 1000 time payment
    /// plus 500 cash gives 1500.
    /// </summary>
    public long Total => TimePayment + AccountTransfer + Cash + Card + Other;
}

public sealed record MobileOwnerAgeReport(int VisitCount, decimal VisitPercent, long TimeChargeAmount, long ProductPurchaseAmount)
{
    /// <summary>
    /// Derived the same way and never stored.
    /// </summary>
    public long PaymentAmount => TimeChargeAmount + ProductPurchaseAmount;
}

public sealed record MobileOwnerCustomerReport(
    MobileOwnerAgeReport Youth,
    MobileOwnerAgeReport Adult,
    MobileOwnerAgeReport Unknown,
    int IdentifiedCustomers,
    int ReturningCustomers,
    decimal ReturnRate,
    string VisitBasis,
    string ReturnBasis);

public sealed record MobileOwnerReportVisit(
    string CustomerId,
    string? BirthDate,
    DateTime LocalDate,
    bool HasPriorVisit);

public sealed record MobileOwnerCustomerPayment(
    string? BirthDate,
    DateTime LocalDate,
    long TimeChargeAmount,
    long ProductPurchaseAmount);
