/*
 * Builds and reads the text label stored for a split payment of cash plus one other method. Build
 * writes the label as "복합결제 - 현금 N원 / method M원", and the readers take it apart again: IsMixed
 * spots the label, SplitParts splits what follows the first '-' on '/', and the cash and mileage
 * parts are skipped to find the other method. NormalizeSecondaryMethod maps that part onto one of
 * the four fixed method names.
 */
namespace ElbeDex;

public static class CounterMixedPayment
{
    public const string Label = "복합결제";
    public const string Card = "카드";
    public const string KakaoPay = "카카오페이";
    public const string NaverPay = "네이버페이";
    public const string BankTransfer = "계좌이체";

    public static IReadOnlyList<string> SecondaryMethods { get; } = new[]
    {
        Card,
        KakaoPay,
        NaverPay,
        BankTransfer
    };

    public static bool IsMixed(string? paymentMethod)
    {
        var compact = Compact(paymentMethod);
        // A label counts as mixed when, with spaces removed, it contains any of three fixed tokens
        // compared case-insensitively; null or empty input is never mixed.
        return compact.Length > 0
               && (compact.Contains("복합", StringComparison.OrdinalIgnoreCase)
                   || compact.Contains("蹂듯빀", StringComparison.OrdinalIgnoreCase)
                   || compact.Contains("mixed", StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeSecondaryMethod(string? secondaryMethod)
    {
        // The checks run in order on the lowercased, space-free text, so the first matching family
        // wins, and anything unrecognized, including empty input, falls back to Card.
        var value = Compact(secondaryMethod).ToLowerInvariant();
        if (value.Contains("카카오", StringComparison.Ordinal)
            || value.Contains("kakao", StringComparison.Ordinal))
        {
            return KakaoPay;
        }

        if (value.Contains("네이버", StringComparison.Ordinal)
            || value.Contains("naver", StringComparison.Ordinal)
            || value.Contains("npay", StringComparison.Ordinal))
        {
            return NaverPay;
        }

        if (value.Contains("계좌", StringComparison.Ordinal)
            || value.Contains("무통장", StringComparison.Ordinal)
            || value.Contains("bank", StringComparison.Ordinal)
            || value.Contains("account", StringComparison.Ordinal)
            || value.Contains("transfer", StringComparison.Ordinal))
        {
            return BankTransfer;
        }

        return Card;
    }

    public static string ResolveSecondaryMethod(string? paymentMethod)
    {
        return TryResolveSecondaryMethod(paymentMethod, out var method) ? method : Card;
    }

    public static bool TryResolveSecondaryMethod(string? paymentMethod, out string secondaryMethod)
    {
        secondaryMethod = Card;
        if (!IsMixed(paymentMethod))
        {
            return false;
        }

        // Returns the first part that is neither cash nor mileage, so "복합결제 - 현금 1,000원 / 카카오페이
        // 2,000원" yields KakaoPay; a mixed label with no such part returns false and leaves Card
        // in the out value.
        foreach (var part in SplitParts(paymentMethod))
        {
            if (IsCashPart(part) || IsMileagePart(part))
            {
                continue;
            }

            secondaryMethod = NormalizeSecondaryMethod(part);
            return true;
        }

        return false;
    }

    public static bool HasCashPart(string? paymentMethod)
    {
        return IsMixed(paymentMethod) && SplitParts(paymentMethod).Any(IsCashPart);
    }

    public static bool IsMixedWith(string? paymentMethod, string? secondaryMethod)
    {
        // Because unknown input normalizes to Card and ResolveSecondaryMethod also defaults to
        // Card, a mixed label with no non-cash part matches a Card or unrecognized secondary
        // method.
        return IsMixed(paymentMethod)
               && string.Equals(ResolveSecondaryMethod(paymentMethod), NormalizeSecondaryMethod(secondaryMethod), StringComparison.Ordinal);
    }

    public static bool RequiresVanAuthorization(string? secondaryMethod)
    {
        // Returns true for every secondary method except bank transfer, including the Card
        // fallback for unknown text.
        return !string.Equals(NormalizeSecondaryMethod(secondaryMethod), BankTransfer, StringComparison.Ordinal);
    }

    public static string Build(int cashAmount, string? secondaryMethod, int secondaryAmount)
    {
        var normalizedSecondary = NormalizeSecondaryMethod(secondaryMethod);
        // Negative amounts are clamped to zero, and N0 with the invariant culture adds comma
        // thousands separators: Build(10000, "kakao", 5000) gives "복합결제 - 현금 10,000원 / 카카오페이
        // 5,000원".
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Label} - 현금 {Math.Max(0, cashAmount):N0}원 / {normalizedSecondary} {Math.Max(0, secondaryAmount):N0}원");
    }

    public static string GetOptionDisplayName(string? secondaryMethod)
    {
        return "현금 + " + NormalizeSecondaryMethod(secondaryMethod);
    }

    private static IEnumerable<string> SplitParts(string? paymentMethod)
    {
        var value = paymentMethod ?? string.Empty;
        var split = value.IndexOf('-', StringComparison.Ordinal);
        return split < 0
            ? Array.Empty<string>()
            : value[(split + 1)..].Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool IsCashPart(string part)
    {
        var value = Compact(part);
        return value.StartsWith("현금", StringComparison.Ordinal)
               || value.StartsWith("cash", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMileagePart(string part)
    {
        var value = Compact(part);
        return value.StartsWith("상품마일리지", StringComparison.Ordinal)
               || value.StartsWith("productmileage", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("마일리지", StringComparison.Ordinal)
               || value.StartsWith("mileage", StringComparison.OrdinalIgnoreCase);
    }

    private static string Compact(string? value)
    {
        // Only ASCII spaces are removed throughout; Trim then drops other whitespace at the ends
        // only.
        return (value ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
    }
}
