/*
 * Classifies free-text payment method labels as seat card, card, bank transfer or non-sale by
 * keyword matching. No state is shared between the methods.
 */
using System;

namespace ElbeDex;

public static class PaymentMethodKinds
{
    public const string SeatCard = "자리결제(카드)";

    /// <summary>
    /// Uses an ordinal substring match, so any label containing the seat-card text counts; null
    /// gives false.
    /// </summary>
    public static bool IsSeatCard(string? paymentMethod)
    {
        return paymentMethod?.Contains(SeatCard, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// The trimmed label matches if it equals or contains a card keyword, compared
    /// case-insensitively; one further literal is also accepted as a card keyword.
    /// </summary>
    public static bool IsCard(string? paymentMethod)
    {
        var normalized = (paymentMethod ?? string.Empty).Trim();
        return normalized.Equals("카드", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("card", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("카드", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("移대뱶", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ContainsAccountTransferKeyword(string? paymentMethod)
    {
        // Spaces are removed everywhere before matching, so "계좌 이체" and "bank transfer" both
        // match.
        var normalized = (paymentMethod ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
        return normalized.Contains("계좌", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("무통장", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("이체", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("bank", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("account", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("transfer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-blank label is decided by keyword alone; a null or blank label falls back to
    /// isTimeChargeOrder.
    /// </summary>
    public static bool IsBankTransfer(string? paymentMethod, bool isTimeChargeOrder = false)
    {
        if (!string.IsNullOrWhiteSpace(paymentMethod))
        {
            return ContainsAccountTransferKeyword(paymentMethod);
        }

        return isTimeChargeOrder;
    }

    /// <summary>
    /// Korean keywords match anywhere in the label, but English ones must equal the whole trimmed
    /// label, so "Service" counts as non-sale while "service fee" does not.
    /// </summary>
    public static bool IsNonSale(string? paymentMethod)
    {
        var normalized = (paymentMethod ?? string.Empty).Trim();
        return normalized.Contains("서비스", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("복구", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("시간결제", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("service", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("recovery", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("time-payment", StringComparison.OrdinalIgnoreCase);
    }
}
