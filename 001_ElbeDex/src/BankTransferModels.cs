namespace ElbeDex;

/// <summary>
/// A bank-transfer refund as the owner's phone sees it (OwnerBankTransferRefundPolicy.Project):
/// the account number is masked unless account details are included, and RevisionToken must be
/// sent back to complete it.
/// </summary>
public sealed record OwnerBankTransferRefundSnapshot
{
    public string RequestId { get; init; } = string.Empty;
    public string OrderSummary { get; init; } = string.Empty;
    public string SeatLabel { get; init; } = string.Empty;
    public string OwnerName { get; init; } = string.Empty;
    public int ConfirmedTransferAmount { get; init; }
    public int PreviouslyRefundedAmount { get; init; }
    public int RequestedAmount { get; init; }
    public int ApprovedAmount { get; init; }
    public int CompletedAmount { get; init; }
    public int RefundableAmount { get; init; }
    public string RefundMethod { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string BankName { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    public string AccountHolderName { get; init; } = string.Empty;
    public string RequestedAtUtc { get; init; } = string.Empty;
    public string ApprovedAtUtc { get; init; } = string.Empty;
    public string RejectedAtUtc { get; init; } = string.Empty;
    public string CompletedAtUtc { get; init; } = string.Empty;
    public string PaymentReference { get; init; } = string.Empty;
    public string ProcessMemo { get; init; } = string.Empty;
    public string ReasonText { get; init; } = string.Empty;
    public string ReasonDetail { get; init; } = string.Empty;
    public string RevisionToken { get; init; } = string.Empty;
    public bool CanComplete { get; init; }
}

/// <summary>A deposit the bank alarm recognised, keyed by its deposit key.</summary>
public sealed record BankTransferDepositSnapshot(
    string DepositKey,
    string DepositorName,
    int Amount,
    DateTime DepositedAtUtc);

/// <summary>How much of a deposit an order used.</summary>
public sealed record BankTransferDepositUsageSnapshot(
    string DepositKey,
    string OrderId,
    int Amount);

/// <summary>Marks the deposit toasts of these deposit keys as read (see ReadDepositKeys).</summary>
public sealed record BankTransferDepositReadRequest(IReadOnlyList<string> DepositKeys);
