namespace ElbeDex;

/// <summary>
/// Request to prepare a bank-transfer (계좌이체/현금) refund at the counter.
/// </summary>
/// <param name="Target">Resolved refund target.</param>
/// <param name="Amount">Refunded amount in won.</param>
/// <param name="RefundMethod">Refund method label as the counter chose it.</param>
/// <param name="BankName">Selected domestic bank name.</param>
/// <param name="AccountNumber">Payout account number.</param>
/// <param name="AccountHolderName">Account holder name.</param>
/// <param name="Memo">Optional staff note.</param>
/// <param name="ProcessedBy">Staff member processing the refund.</param>
/// <param name="RequestId">Caller-provided request id.</param>
public sealed record CounterBankTransferRefundPrepareRequest(
    CounterBankTransferRefundTarget Target,
    int Amount,
    string RefundMethod,
    string BankName = "",
    string AccountNumber = "",
    string AccountHolderName = "",
    string Memo = "",
    string ProcessedBy = "",
    string RequestId = "");
