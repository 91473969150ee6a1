/*
 * Defines the team-room payment records, the string constants for pay modes and pay states, and
 * the rules for when a team-room order counts as revenue and which timestamp dates the sale.
 * CanTransition checks every pay-state move against a fixed table.
 */
namespace ElbeDex;

public sealed record TeamRoomDepositRate(int Capacity, int Amount);
public sealed record TeamRoomEntryPaymentSnapshot(
    string IntentId,
    string Kind,
    int Amount,
    int Hours,
    string State,
    string TabletId,
    string TabletName,
    string CardMasked,
    string UpdatedAtUtc);

public static class TeamRoomRevenuePolicy
{
    public const bool DepositRecognizedOnGrant = true;

    /// <summary>
    /// Fee and extend payments count at once. Other kinds, such as a deposit, count only after
    /// TeamRoomRevenueAtUtc is set. Orders that are not team-room orders always return false.
    /// </summary>
    public static bool IsRecognized(ProductOrderRecordSnapshot order) =>
        order.OrderKind == "team-room" &&
        (order.TeamRoomPaymentKind is "fee" or "extend" ||
         !string.IsNullOrEmpty(order.TeamRoomRevenueAtUtc));

    /// <summary>
    /// For a team-room order with an empty revenue timestamp, or for any other order kind, the sale
    /// is dated by OrderedAtUtc.
    /// </summary>
    public static string SalesAt(ProductOrderRecordSnapshot order) =>
        order.OrderKind == "team-room" && !string.IsNullOrEmpty(order.TeamRoomRevenueAtUtc)
            ? order.TeamRoomRevenueAtUtc!
            : order.OrderedAtUtc;
}
public static class TeamRoomPayModes
{
    public const string None = "none";
    public const string Deposit = "deposit";
    public const string Fee = "fee";

    /// <summary>
    /// Matching is exact, so "Fee", an empty string or any unknown value becomes "none".
    /// </summary>
    public static string Normalize(string mode) =>
        mode is Deposit or Fee ? mode : None;
}

public static class TeamRoomPayStates
{
    public const string Pending = "pending";
    public const string Paid = "paid";
    public const string RefundWait = "refund-wait";
    public const string RefundSent = "refund-sent";
    public const string Refunding = "refunding";
    public const string Refunded = "refunded";
    public const string Kept = "kept";
    public const string Granting = "granting";
    public const string Used = "used";
    public const string Manual = "manual";

    public static bool IsFinal(string state) =>
        state is Refunded or Kept or Used or Manual;

    public static bool CanTransition(
        string from,
        string to,
        bool automaticDepositCancellation = false,
        bool administratorExtensionRefund = false)
    {
        // The forward path is Pending, then Paid, then either Granting and Used, or RefundWait.
        // From RefundWait a payment moves to RefundSent, to Manual, or to Kept only when
        // automaticDepositCancellation is set. RefundSent and Refunding may each step back one
        // state. Used moves to Manual only with administratorExtensionRefund. Every other pair,
        // including unknown states, is refused.
        return from switch
        {
            Pending => to is Paid,
            Paid => to is RefundWait or Granting,
            Granting => to is Used,
            RefundWait => to is RefundSent or Manual ||
                          (to == Kept && automaticDepositCancellation),
            RefundSent => to is Refunding or RefundWait,
            Refunding => to is Refunded or RefundSent,
            Used => to is Manual && administratorExtensionRefund,
            _ => false
        };
    }
}
