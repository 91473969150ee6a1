/*
 * Builds a transfer deep link URI from a bank name, account number and amount. It returns null
 * unless the amount is positive, the whitespace-stripped bank name has 1–20 characters and the
 * account has 6–20 digits. Only the bank name is URI-escaped, because the normalized account holds
 * digits only.
 */
namespace ElbeDex;

public static class TossTransferDeepLink
{
    public const int MinAccountDigits = 6;
    public const int MaxAccountDigits = 20;
    public const int MaxBankNameLength = 20;

    public static string? Build(string bankName, string accountNumber, int amount)
    {
        var normalizedBankName = NormalizeBankName(bankName);
        var normalizedAccountNumber = NormalizeAccountDigits(accountNumber);
        if (amount <= 0 ||
            normalizedBankName.Length is 0 or > MaxBankNameLength ||
            normalizedAccountNumber.Length is < MinAccountDigits or > MaxAccountDigits)
        {
            return null;
        }

        return $"supertoss://send?amount={amount}&bank={Uri.EscapeDataString(normalizedBankName)}&accountNo={normalizedAccountNumber}&origin=qr";
    }

    public static string NormalizeBankName(string? bankName)
    {
        return new string((bankName ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
    }

    /// <summary>
    /// Keeps ASCII digits and drops whitespace and separators. Any other character returns empty,
    /// which Build then rejects through the minimum length. For example, "123-45 678" gives
    /// "12345678" and "12a3" gives "".
    /// </summary>
    public static string NormalizeAccountDigits(string? accountNumber)
    {
        var digits = new System.Text.StringBuilder();
        foreach (var ch in accountNumber ?? string.Empty)
        {
            if (char.IsAsciiDigit(ch))
            {
                digits.Append(ch);
                continue;
            }

            if (!char.IsWhiteSpace(ch) && !IsSeparator(ch))
            {
                return string.Empty;
            }
        }

        return digits.ToString();
    }

    private static bool IsSeparator(char ch)
    {
        // Accepts the ASCII hyphen and period plus the fullwidth hyphen-minus, Unicode hyphens,
        // dashes and the minus sign.
        return ch is '-' or '.' or '－' or '‐' or '‑' or '‒' or '–' or '—' or '―' or '−';
    }
}
