/*
 * Declares immutable positional records that hold data for a centrally handled AI product image
 * request, its result paired with a store snapshot and a credit ledger entry, and a paid game
 * company; the records carry values only, with no logic.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ElbeDex
{
    /// <summary>
    /// Timestamps are plain strings that the record never parses, while CreditDelta and
    /// BalanceAfter use decimal so credit amounts avoid binary floating-point rounding.
    /// </summary>
    public sealed record CentralCreditLedgerEntrySnapshot(
        string EntryId,
        string StoreId,
        string OccurredAtUtc,
        decimal CreditDelta,
        decimal BalanceAfter,
        string Reason,
        string ProductId,
        string ProductName,
        string ThemeLayout,
        string ImageFileName,
        string RequestModel,
        string RequestQuality,
        string Memo = "");

    public sealed record CentralAiProductImageGenerationRequest(
        string StoreId,
        string StoreName,
        string CounterServerEndpoint,
        AiProductImageGenerationRequest ProductImageRequest);

    public sealed record CentralAiProductImageGenerationResult(
        AiProductImageGenerationResult Image,
        CentralStoreSnapshot Store,
        CentralCreditLedgerEntrySnapshot LedgerEntry);

    /// <summary>
    /// Callers may omit every parameter after Note, and record equality compares all ten values.
    /// </summary>
    public sealed record CentralPaidGameCompanySnapshot(
        string CompanyId,
        string CompanyName,
        bool IsEnabled,
        int SortOrder,
        string Note,
        string CreatedAtUtc = "",
        string UpdatedAtUtc = "",
        string IconImageFileName = "",
        string IconContentType = "",
        string IconUpdatedAtUtc = "");
}
