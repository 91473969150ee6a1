/*
 * Holds the defaults and reconciliation rules for kiosk payment-method settings snapshots. A null
 * counter-mixed flag means "unset" and is read as enabled, so the checks here never treat a
 * missing value as disabled. Resolve turns every such null into a concrete bool. MergeEdits builds
 * on Resolve to do a three-way merge of a user's edit against the shown and latest settings.
 * PreserveCounterMixedIfMissing carries forward stored counter-mixed flags that an incoming
 * snapshot leaves null.
 */
namespace ElbeDex;

public static class KioskPaymentMethodSettingsDefaults
{
    /// <summary>
    /// Counter-mixed flags start as null, which IsCounterMixedMethodEnabled reads as true, so a
    /// default snapshot enables every secondary method.
    /// </summary>
    public static KioskPaymentMethodSettingsSnapshot CreateDefaultSettings()
    {
        return new KioskPaymentMethodSettingsSnapshot(
            AllowKakaoPay: true,
            AllowNaverPay: true,
            CounterMixedCardEnabled: null,
            CounterMixedKakaoPayEnabled: null,
            CounterMixedNaverPayEnabled: null,
            CounterMixedBankTransferEnabled: null);
    }

    /// <summary>
    /// A non-null snapshot comes back as a new record with the same values through `with { }`, so
    /// callers never get back the instance they passed in.
    /// </summary>
    public static KioskPaymentMethodSettingsSnapshot Normalize(KioskPaymentMethodSettingsSnapshot? settings)
    {
        if (settings == null)
        {
            return CreateDefaultSettings();
        }

        return settings with { };
    }

    /// <summary>
    /// The method string is normalized first; any normalized value other than the three named cases
    /// falls to the card flag. A null snapshot or a null flag counts as enabled.
    /// </summary>
    public static bool IsCounterMixedMethodEnabled(KioskPaymentMethodSettingsSnapshot? settings, string? secondaryMethod)
    {
        return CounterMixedPayment.NormalizeSecondaryMethod(secondaryMethod) switch
        {
            "카카오페이" => settings?.CounterMixedKakaoPayEnabled ?? true,
            "네이버페이" => settings?.CounterMixedNaverPayEnabled ?? true,
            "계좌이체" => settings?.CounterMixedBankTransferEnabled ?? true,
            _ => settings?.CounterMixedCardEnabled ?? true
        };
    }

    /// <summary>
    /// Keeps the order of CounterMixedPayment.SecondaryMethods and drops each method whose flag
    /// resolves to false.
    /// </summary>
    public static IReadOnlyList<string> GetEnabledCounterMixedMethods(KioskPaymentMethodSettingsSnapshot? settings)
    {
        return CounterMixedPayment.SecondaryMethods
            .Where(method => IsCounterMixedMethodEnabled(settings, method))
            .ToArray();
    }

    /// <summary>
    /// After this, all four counter-mixed flags are non-null, which MergeEdits relies on for its
    /// `.Value` reads. For example, a null NaverPay flag becomes true, while false stays false.
    /// </summary>
    public static KioskPaymentMethodSettingsSnapshot Resolve(KioskPaymentMethodSettingsSnapshot? settings)
    {
        var normalized = Normalize(settings);
        return normalized with
        {
            CounterMixedCardEnabled = IsCounterMixedMethodEnabled(normalized, "카드"),
            CounterMixedKakaoPayEnabled = IsCounterMixedMethodEnabled(normalized, "카카오페이"),
            CounterMixedNaverPayEnabled = IsCounterMixedMethodEnabled(normalized, "네이버페이"),
            CounterMixedBankTransferEnabled = IsCounterMixedMethodEnabled(normalized, "계좌이체")
        };
    }

    public static KioskPaymentMethodSettingsSnapshot MergeEdits(
        KioskPaymentMethodSettingsSnapshot? latest,
        KioskPaymentMethodSettingsSnapshot? baseline,
        KioskPaymentMethodSettingsSnapshot? edited)
    {
        // If the edit left a field as it was shown, the latest stored value wins, so concurrent
        // changes survive. Example: shown true, latest false, edited true gives false; edited
        // false also gives false.
        bool Pick(bool currentValue, bool shownValue, bool editedValue)
        {
            return editedValue == shownValue ? currentValue : editedValue;
        }

        var resolvedLatest = Resolve(latest);
        var resolvedEdited = Resolve(edited);
        // Without a baseline there is no way to tell which fields the user changed, so the whole
        // resolved edit is taken.
        if (baseline == null)
        {
            return resolvedEdited;
        }

        var resolvedBaseline = Resolve(baseline);
        return new KioskPaymentMethodSettingsSnapshot(
            Pick(resolvedLatest.AllowKakaoPay, resolvedBaseline.AllowKakaoPay, resolvedEdited.AllowKakaoPay),
            Pick(resolvedLatest.AllowNaverPay, resolvedBaseline.AllowNaverPay, resolvedEdited.AllowNaverPay),
            Pick(resolvedLatest.CounterMixedCardEnabled!.Value, resolvedBaseline.CounterMixedCardEnabled!.Value, resolvedEdited.CounterMixedCardEnabled!.Value),
            Pick(resolvedLatest.CounterMixedKakaoPayEnabled!.Value, resolvedBaseline.CounterMixedKakaoPayEnabled!.Value, resolvedEdited.CounterMixedKakaoPayEnabled!.Value),
            Pick(resolvedLatest.CounterMixedNaverPayEnabled!.Value, resolvedBaseline.CounterMixedNaverPayEnabled!.Value, resolvedEdited.CounterMixedNaverPayEnabled!.Value),
            Pick(resolvedLatest.CounterMixedBankTransferEnabled!.Value, resolvedBaseline.CounterMixedBankTransferEnabled!.Value, resolvedEdited.CounterMixedBankTransferEnabled!.Value));
    }

    /// <summary>
    /// Only the four counter-mixed flags fall back to the existing snapshot; AllowKakaoPay and
    /// AllowNaverPay always come from incoming. A flag that is null in both stays null.
    /// </summary>
    public static KioskPaymentMethodSettingsSnapshot PreserveCounterMixedIfMissing(
        KioskPaymentMethodSettingsSnapshot? existing,
        KioskPaymentMethodSettingsSnapshot incoming)
    {
        if (existing == null)
        {
            return incoming;
        }

        return incoming with
        {
            CounterMixedCardEnabled = incoming.CounterMixedCardEnabled ?? existing.CounterMixedCardEnabled,
            CounterMixedKakaoPayEnabled = incoming.CounterMixedKakaoPayEnabled ?? existing.CounterMixedKakaoPayEnabled,
            CounterMixedNaverPayEnabled = incoming.CounterMixedNaverPayEnabled ?? existing.CounterMixedNaverPayEnabled,
            CounterMixedBankTransferEnabled = incoming.CounterMixedBankTransferEnabled ?? existing.CounterMixedBankTransferEnabled
        };
    }
}
