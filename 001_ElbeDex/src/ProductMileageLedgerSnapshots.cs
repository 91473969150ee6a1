/*
 * Immutable records describe the product-mileage ledger. Grants carry original and remaining
 * amounts plus revoked and member-deleted flags. Payments record the order, per-grant deductions,
 * refunded amount and the balance before and after use. A ledger snapshot pairs the two lists.
 */
using System;

namespace ElbeDex;

public sealed record ProductMileageGrantSnapshot(
    string GrantId,
    string MemberId,
    int OriginalAmount,
    int RemainingAmount,
    string CreatedAtUtc,
    string Title = "",
    string Detail = "",
    bool IsRevoked = false,
    bool IsMemberDeleted = false);

public sealed record ProductMileageGrantDeductionSnapshot(string GrantId, int Amount);

public sealed record ProductMileagePaymentSnapshot(
    string OrderId,
    string MemberId,
    int Amount,
    int RefundedAmount,
    System.Collections.Generic.IReadOnlyList<ProductMileageGrantDeductionSnapshot> Deductions,
    string PaymentLogId,
    int BalanceBeforeUse,
    int BalanceAfterUse,
    string CreatedAtUtc,
    bool IsMemberDeleted = false);

public sealed record ProductMileageLedgerSnapshot(
    System.Collections.Generic.IReadOnlyList<ProductMileageGrantSnapshot> Grants,
    System.Collections.Generic.IReadOnlyList<ProductMileagePaymentSnapshot> Payments);

/// <summary>
/// Derives from InvalidOperationException, so a handler for that base type also catches mileage
/// conflicts.
/// </summary>
public sealed class ProductMileageConflictException : InvalidOperationException
{
    public ProductMileageConflictException(string message) : base(message)
    {
    }
}
