/*
 * Canonicalizes bank-transfer name aliases and checks a transfer's requested name against them.
 * Names and bank names are reduced to uppercase letters and digits, so punctuation, spacing and
 * case never tell two entries apart. Normalize cleans a stored alias list, and IsMatch
 * re-normalizes each alias itself, so it also accepts an uncleaned list.
 */
namespace ElbeDex;

public sealed record BankTransferNameAlias(
    string RequestedName,
    string DepositorName,
    string BankName);

public static class BankTransferNameAliasRules
{
    /// <summary>
    /// Null becomes empty; for example "o'neil, j." becomes "ONEILJ".
    /// </summary>
    public static string NormalizeName(string? value)
    {
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant();
    }

    public static string NormalizeBank(string? value)
    {
        return NormalizeName(value);
    }

    public static IReadOnlyList<BankTransferNameAlias> Normalize(
        IEnumerable<BankTransferNameAlias> aliases)
    {
        // A null sequence yields an empty array rather than throwing.
        return (aliases ?? [])
            .Where(alias => alias is not null
                && BankTransferDepositorNameRules.IsRequiredNameValid(alias.RequestedName)
                && BankTransferDepositorNameRules.IsRequiredNameValid(alias.DepositorName))
            .Select(alias => new BankTransferNameAlias(
                NormalizeName(alias.RequestedName),
                NormalizeName(alias.DepositorName),
                NormalizeBank(alias.BankName)))
            .Where(alias => alias.RequestedName.Length > 0 &&
                            alias.DepositorName.Length > 0 &&
                            alias.BankName.Length > 0)
            .Distinct()
            .ToArray();
    }

    public static bool IsMatch(
        IReadOnlyList<BankTransferNameAlias> aliases,
        string? requestedName,
        string? depositorName,
        string? bankName)
    {
        if (!BankTransferDepositorNameRules.IsRequiredNameValid(requestedName)
            || !BankTransferDepositorNameRules.IsRequiredNameValid(depositorName))
            return false;

        var normalizedRequestedName = NormalizeName(requestedName);
        var normalizedDepositorName = NormalizeName(depositorName);
        var normalizedBankName = NormalizeBank(bankName);
        // An input that normalizes to empty, such as "--", never matches.
        if (normalizedRequestedName.Length == 0 ||
            normalizedDepositorName.Length == 0 ||
            normalizedBankName.Length == 0)
        {
            return false;
        }

        var matched = false;
        foreach (var alias in aliases)
        {
            // Only aliases for the same bank and depositor count; all others are skipped.
            if (NormalizeBank(alias.BankName) != normalizedBankName ||
                NormalizeName(alias.DepositorName) != normalizedDepositorName ||
                !BankTransferDepositorNameRules.IsRequiredNameValid(alias.RequestedName) ||
                !BankTransferDepositorNameRules.IsRequiredNameValid(alias.DepositorName))
            {
                continue;
            }

            // Every counted alias must agree, so one alias naming a different requested name
            // rejects the transfer even if another agrees.
            if (NormalizeName(alias.RequestedName) != normalizedRequestedName)
                return false;

            matched = true;
        }

        // False when no alias counted, including for an empty list.
        return matched;
    }
}
