/*
 * Records for sending an SMS through a central service and for the credit quote that goes with it,
 * stating counts, costs and balances.
 */
namespace ElbeDex;

public sealed record CentralSmsSendRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string Receiver,
    string Message,
    string MessageType,
    string Sender,
    string Title,
    bool TestMode = false,
    decimal? ApprovedCreditCost = null,
    string CounterApprovalRequestId = ""
);

/// <summary>
/// The quote gives both the unit and total credit cost and the balance before and after, and
/// IsEstimated is false unless set.
/// </summary>
public sealed record CentralSmsQuoteResult(
    bool Success,
    string Message,
    string MessageType,
    int RecipientCount,
    decimal UnitCreditCost,
    decimal TotalCreditCost,
    decimal CreditBalance,
    decimal CreditBalanceAfter,
    bool HasSufficientCredits,
    CentralStoreSnapshot Store,
    bool IsEstimated = false
);
