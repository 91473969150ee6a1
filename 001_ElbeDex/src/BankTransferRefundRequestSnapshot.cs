/*
 * Immutable record holding one bank-transfer refund request: the order and owner it belongs to,
 * transfer and refund amounts at each stage, payout account, status and string timestamps.
 */
namespace ElbeDex
{
    /// <summary>
    /// Positional parameters become init-only properties with value equality, so changes are made
    /// by copying with `with`.
    /// </summary>
    public sealed record BankTransferRefundRequestSnapshot(
        string RequestId,
        string OrderId,
        string OrderKind,
        string SeatLabel,
        string OwnerMemberId,
        string OwnerName,
        string OrderSummary,
        int ConfirmedTransferAmount,
        int PreviouslyRefundedAmount,
        int RequestedAmount,
        int ApprovedAmount,
        int CompletedAmount,
        string ReasonCode,
        string ReasonDetail,
        string BankName,
        string AccountNumber,
        string AccountHolderName,
        string ContactNumber,
        string Status,
        string RequestedAtUtc,
        string ApprovedAtUtc = "",
        string RejectedAtUtc = "",
        string CompletedAtUtc = "",
        string ProcessedBy = "",
        string ProcessMemo = "",
        string PaymentReference = "",
        string DepositKeyToken = "")
    {
        /// <summary>
        /// These init-only properties sit outside the constructor and are set through an object
        /// initializer or `with`. Omitted ones keep the defaults shown.
        /// </summary>
        public string RefundMethod { get; init; } = "bank-transfer";
        public string SourceKind { get; init; } = "order";
        public string SourceId { get; init; } = string.Empty;
        /// <summary>
        /// Defaults are shared empty arrays, so an unset list is empty rather than null.
        /// </summary>
        public IReadOnlyList<string> RelatedOrderIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> DepositKeyTokens { get; init; } = Array.Empty<string>();
        public bool IsCounterInitiated { get; init; }
        /// <summary>
        /// Starts as true, unlike the false default of the other boolean.
        /// </summary>
        public bool AffectsSales { get; init; } = true;
        public int? SalesRefundAmount { get; init; }
        /// <summary>
        /// Each instance created without this set gets its own new empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, int> OrderRefundAmounts { get; init; } = new Dictionary<string, int>();
        public IReadOnlyList<TimeCouponSnapshot> ReservedTimeCoupons { get; init; } = Array.Empty<TimeCouponSnapshot>();
        public string OwnerNoticeText { get; init; } = string.Empty;
    }
}
