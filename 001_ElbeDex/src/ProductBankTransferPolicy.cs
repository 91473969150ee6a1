/*
 * Decides from a display settings snapshot whether bank transfer is accepted and whether an
 * enabled, configured account exists.
 */
using System.Linq;

namespace ElbeDex;

public static class ProductBankTransferPolicy
{
    public const bool DefaultEnabled = true;

    public const string DisabledPaymentMessage =
        "매장에서 계좌이체 결제를 받지 않고 있습니다. 다른 결제수단을 선택해 주세요.";

    public const string DisabledTimeChargeMessage =
        "지금은 시간 충전을 사용할 수 없습니다. 카운터에 문의해 주세요.";

    /// <summary>
    /// A null snapshot counts as enabled, matching DefaultEnabled.
    /// </summary>
    public static bool IsEnabled(ProductDisplaySettingsSnapshot? settings)
    {
        return settings?.BankTransferEnabled ?? DefaultEnabled;
    }

    /// <summary>
    /// The rule list goes to NormalizeBankAccountRules with the single bank name, holder and number
    /// fields, and one enabled, configured rule is enough; null settings mean no account.
    /// </summary>
    public static bool HasRegisteredAccount(ProductDisplaySettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return false;
        }

        return ProductDisplayDefaults.NormalizeBankAccountRules(
                settings.BankAccountRules,
                settings.BankName,
                settings.BankAccountHolderName,
                settings.BankAccountNumber)
            .Any(rule => rule.IsEnabled && ProductDisplayDefaults.IsConfiguredBankAccountRule(rule));
    }
}

public sealed record ProductPaymentAvailabilitySnapshot(bool BankTransferEnabled = true);
