/*
 * Holds an immutable snapshot of one counter payment: owner, item, payment method, amount, status,
 * cancel eligibility and optional card approval details, with init-only extras for channel, cash
 * and mileage split, line items and event kind. PurchasedAtLocal converts the stored timestamp
 * text to local time for display.
 */
using System.Globalization;

namespace ElbeDex;

public sealed record CounterPaymentSnapshot(
    string Kind,
    string SourceId,
    string OwnerId,
    string OwnerName,
    string OwnerContact,
    string ItemText,
    string PaymentMethod,
    int Amount,
    string PurchasedAtUtc,
    string StatusText,
    bool CanCancel,
    string CancelDisabledReason,
    bool IsCanceled,
    int CardApprovalAmount = 0,
    string ApprovalNumber = "",
    string CardCompanyName = "")
{
    public string OriginChannel { get; init; } = "unknown";
    public string TeamRoomIntentId { get; init; } = string.Empty;
    public bool CanManualTeamRefund { get; init; }

    public string PcNumber { get; init; } = string.Empty;
    public int CashAmount { get; init; }
    public int MileageAmount { get; init; }
    public string ItemDetail { get; init; } = string.Empty;
    public IReadOnlyList<CashVaultLineItemSnapshot> LineItems { get; init; } = Array.Empty<CashVaultLineItemSnapshot>();
    public string EventKind { get; init; } = "sale";
    public string OriginalSourceId { get; init; } = string.Empty;

    public DateTime PurchasedAtLocal
    {
        get
        {
            // RoundtripKind keeps the zone information found in the text, so a trailing Z yields
            // Utc and an explicit offset yields Local.
            if (!DateTime.TryParse(
                    PurchasedAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                // Empty or unparseable text falls back to the current local time instead of
                // throwing.
                return DateTime.Now;
            }

            // Text without zone information parses as Unspecified and is assumed to be UTC before
            // conversion.
            return parsed.Kind switch
            {
                DateTimeKind.Utc => parsed.ToLocalTime(),
                DateTimeKind.Local => parsed,
                _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime(),
            };
        }
    }
}
