namespace ElbeDex;

/// <summary>
/// Splits a plan's purchased time by settlement family: a card payment
/// (including barcode/pay) grants the card time, a transfer the
/// account-transfer time, and every other method the cash time.
/// </summary>
public static class RatePlanPaymentTime
{
    /// <summary>The largest number of minutes a plan may grant.</summary>
    public const int MaximumMinutes = 5_999;

    /// <summary>
    /// Card-family grant, including barcode/pay and mixed settlements;
    /// falls back to the legacy <c>DurationMinutes</c> on split-unaware rows.
    /// </summary>
    public static int CardMinutes(RatePlanSnapshot plan)
        => Math.Max(0, plan.CardDurationMinutes ?? plan.DurationMinutes);

    /// <summary>Account-transfer grant from the plan's transfer source (cash when unset).</summary>
    public static int TransferMinutes(RatePlanSnapshot plan)
        => string.Equals(plan.TransferDurationSource, "card", StringComparison.Ordinal)
            ? CardMinutes(plan)
            : Math.Max(0, plan.DurationMinutes);

    /// <summary>True when card and transfer grants differ, so the payment method decides the time.</summary>
    public static bool HasSplit(RatePlanSnapshot plan)
        => CardMinutes(plan) != plan.DurationMinutes || TransferMinutes(plan) != plan.DurationMinutes;

    /// <summary>The settlement family of a counter payment method string.</summary>
    public static PaymentMethodKind Classify(string? paymentMethod)
    {
        // Non-sale methods count as cash before any keyword check.
        if (PaymentMethodKinds.IsNonSale(paymentMethod))
        {
            return PaymentMethodKind.Cash;
        }

        // The transfer check runs before the card check, so a string that matches both counts as a
        // transfer.
        if (PaymentMethodKinds.ContainsAccountTransferKeyword(paymentMethod))
        {
            return PaymentMethodKind.Transfer;
        }

        // Barcode/pay settles at the card terminal, so it grants the card
        // time. Everything else is a cash-family method.
        return PaymentMethodKinds.IsCard(paymentMethod)
               || VanPaymentMethods.IsBarcodePayment(paymentMethod)
               || string.Equals(paymentMethod?.Trim(), "페이", StringComparison.OrdinalIgnoreCase)
               || string.Equals(paymentMethod?.Trim(), "pay", StringComparison.OrdinalIgnoreCase)
            ? PaymentMethodKind.Card
            : PaymentMethodKind.Cash;
    }

    /// <summary>
    /// The time a settlement of <paramref name="paymentMethod"/> grants for
    /// <paramref name="plan"/>. A mixed settlement with a cash part grants the
    /// smaller of the plan time and the secondary-method time.
    /// </summary>
    public static int ResolveMinutes(RatePlanSnapshot plan, string? paymentMethod)
    {
        // A negative plan duration is floored to 0.
        var planMinutes = Math.Max(0, plan.DurationMinutes);
        if (PaymentMethodKinds.IsNonSale(paymentMethod))
        {
            return planMinutes;
        }

        // A mixed payment without a resolvable secondary method, or one that
        // classifies as cash, keeps the full plan time.
        if (CounterMixedPayment.IsMixed(paymentMethod))
        {
            // The secondary method is resolved recursively. With a cash part the grant is capped
            // at the plan time. For example, plan 60 and card time 90 paid card plus cash gives
            // min(60, 90) = 60.
            return CounterMixedPayment.TryResolveSecondaryMethod(paymentMethod, out var secondary)
                   && Classify(paymentMethod) != PaymentMethodKind.Cash
                ? (CounterMixedPayment.HasCashPart(paymentMethod)
                    ? Math.Min(planMinutes, ResolveMinutes(plan, secondary))
                    : ResolveMinutes(plan, secondary))
                : planMinutes;
        }

        return Classify(paymentMethod) switch
        {
            PaymentMethodKind.Card => CardMinutes(plan),
            PaymentMethodKind.Transfer => TransferMinutes(plan),
            _ => planMinutes
        };
    }

}
