/*
 * Decides whether an order counts as a bank transfer and, if so, which registered member may
 * receive the part of a deposit above the amount due. The excess is handled as either mileage or
 * cash. Member resolution reads the time-charge owner for time charges and the ordering member for
 * everything else, then excludes guests, staff identifiers and IDs that
 * MarketingParticipationPolicy rejects.
 */
namespace ElbeDex;

public static class BankTransferExcessPaymentPolicy
{
    public const string Mileage = "mileage";
    public const string Cash = "cash";

    /// <summary>
    /// The match is exact and case-sensitive, so "Cash" or null is not a valid disposition.
    /// </summary>
    public static bool IsValid(string? disposition)
        => disposition == Mileage || disposition == Cash;

    public static bool IsBankTransferOrder(ProductOrderRecordSnapshot order)
    {
        // Whitespace is removed first so a spaced label such as "계좌 이체" still contains a keyword.
        var payment = new string((order.PaymentMethod ?? string.Empty)
            .Where(character => !char.IsWhiteSpace(character))
            .ToArray());
        if (payment.Length == 0)
        {
            // With no payment method recorded, only time-charge orders are treated as bank
            // transfers.
            return string.Equals(order.OrderKind, "time-charge", StringComparison.OrdinalIgnoreCase);
        }
        return new[] { "계좌", "무통장", "이체", "bank", "account", "transfer" }
            .Any(keyword => payment.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the one registered member eligible for excess-credit sharing.
    /// For time charges the charged owner's identity is used.
    /// </summary>
    public static string ResolveMemberId(
        string? orderKind,
        string? memberId,
        string? customerType,
        string? timeChargeOwnerType,
        string? timeChargeOwnerId)
    {
        if (string.Equals(orderKind, "time-charge", StringComparison.OrdinalIgnoreCase))
        {
            // A blank owner type is accepted as a member, and the guest customer check is skipped
            // for time charges.
            if (!string.IsNullOrWhiteSpace(timeChargeOwnerType)
                && !string.Equals(timeChargeOwnerType, "Member", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            memberId = timeChargeOwnerId;
        }
        else if (string.Equals(customerType, "guest", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        memberId = (memberId ?? string.Empty).Trim();
        // Staff identifiers are excluded even when the eligibility check accepts them.
        return MarketingParticipationPolicy.IsEligibleMemberId(memberId)
            && !memberId.StartsWith("staff:", StringComparison.OrdinalIgnoreCase)
            ? memberId
            : string.Empty;
    }

    public static string ResolveMemberId(ProductOrderRecordSnapshot order)
        => ResolveMemberId(
            order.OrderKind,
            order.OrderedByMemberId,
            order.OrderedByCustomerType,
            order.TimeChargeOwnerType,
            order.TimeChargeOwnerId);

    /// <summary>
    /// For example, 10,000 due with 12,500 deposited gives 2,500, while an underpayment gives 0,
    /// never a negative amount.
    /// </summary>
    public static long ExcessAmount(int dueAmount, long depositedAmount)
        => Math.Max(0L, depositedAmount - dueAmount);
}
