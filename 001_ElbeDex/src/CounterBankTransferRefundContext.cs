/*
 * Names the targets and payout methods for bank-transfer refunds as string constants with
 * membership checks. Immutable records carry what a refund screen needs: the target, the amounts,
 * any active request, related orders and a saved payout account.
 */
namespace ElbeDex;

public static class CounterBankTransferRefundTargetKinds
{
    public const string Deposit = "deposit";
    public const string Order = "order";
    public const string TimeCoupon = "time-coupon";

    public static bool IsKnown(string value)
    {
        return value == Deposit || value == Order || value == TimeCoupon;
    }
}

public static class BankTransferRefundMethods
{
    public const string BankTransfer = "bank-transfer";
    public const string Cash = "cash";

    public static bool IsKnown(string method)
    {
        return method == BankTransfer || method == Cash;
    }

    public static string ToDisplayText(string method)
    {
        // Any value other than Cash, including null or an unknown method, shows the
        // re-deposit-to-account label.
        return method == Cash ? "카운터 현금 지급" : "계좌로 재입금";
    }
}

public sealed record CounterBankTransferRefundTarget(
    string TargetKind, string TargetId, string LegacyDepositKey = "");

public sealed record CounterBankTransferRefundContext(
    CounterBankTransferRefundTarget Target,
    string SummaryText,
    int OriginalAmount,
    int PreviouslyRefundedAmount,
    int RefundableAmount,
    BankTransferRefundRequestSnapshot ActiveRequest,
    IReadOnlyList<string> RelatedOrderIds)
{
    /// <summary>
    /// Defaults to empty, while OtherPaymentAmount defaults to 0 and SavedPayoutAccount to null
    /// unless set.
    /// </summary>
    public string NoticeText { get; init; } = string.Empty;
    public int OtherPaymentAmount { get; init; }
    public BankTransferRefundSavedAccount SavedPayoutAccount { get; init; }
}

public sealed record BankTransferRefundSavedAccount(
    string BankName,
    string AccountNumber,
    string AccountHolderName,
    string SavedAtUtc = "");
