/*
 * Normalizes payment-terminal identities and device records into fixed, comparable forms. Raw VAN
 * settings or wireless-app settings become a PaymentTerminalIdentity through FromVan or
 * FromWireless, and both pass through Normalize. Key and Fingerprint build order-independent
 * strings for comparing device reports. NormalizeStored cleans persisted snapshots, removes
 * duplicates and caps how many are kept.
 */
using System.Globalization;
using System.Linq;

namespace ElbeDex;

// 결제 단말 식별자 정책. VAN별 '결제기기 기준 식별자'를 한 곳에서 정규화한다.
public static class PaymentTerminalIdentities
{
    public const string Counter = "counter";
    public const string Kiosk = "kiosk";
    public const string Wireless = "wireless";
    public const int MaxTerminalsPerStore = 32;

    public static string NormalizeKind(string? kind)
    {
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            Counter => Counter,
            Kiosk => Kiosk,
            Wireless => Wireless,
            _ => ""
        };
    }

    public static string NormalizeDeviceId(string? id)
    {
        return InputSecurity.NormalizeIdentifier(id, 80);
    }

    /// <summary>
    /// Always returns a new identity, even for null input; then every string field is empty and the
    /// serial is null. The product serial is kept only when the provider is KPN, so serials on
    /// other providers are dropped.
    /// </summary>
    public static PaymentTerminalIdentity? Normalize(PaymentTerminalIdentity? identity)
    {
        var providerId = NormalizeId(identity?.ProviderId).ToLowerInvariant();
        var catId = NormalizeId(identity?.CatId);
        var businessNumber = NormalizeBusinessNumber(identity?.BusinessRegistrationNumber);
        var appCatId = NormalizeId(identity?.AppCatId);
        var source = NormalizeId(identity?.Source).ToLowerInvariant();
        var requestedCatId = NormalizeId(identity?.RequestedCatId);
        var productSerial = VanProviderIds.IsKpn(providerId) && identity?.ProductSerialNumber != null
            ? InputSecurity.NormalizeIdentifier(identity.ProductSerialNumber, 80)
            : null;

        return new PaymentTerminalIdentity(
            providerId,
            catId,
            businessNumber,
            appCatId,
            source,
            requestedCatId,
            productSerial);
    }

    public static string PrimaryIdentifierLabel(PaymentTerminalIdentity? identity)
    {
        return VanProviderIds.IsKpn(identity?.ProviderId) ? "제품번호" : "CatID";
    }

    /// <summary>
    /// For KPN the serial is read back through Normalize, so a serial that fails identifier
    /// normalization yields an empty string rather than the raw value.
    /// </summary>
    public static string PrimaryIdentifierValue(PaymentTerminalIdentity? identity)
    {
        if (!VanProviderIds.IsKpn(identity?.ProviderId))
        {
            return NormalizeId(identity?.CatId);
        }
        return Normalize(identity)?.ProductSerialNumber ?? "";
    }

    /// <summary>
    /// Accepts only digits, hyphens and whitespace, and the whole value becomes empty on any other
    /// character or on overlong input. For example, "123-45 67890" keeps the digits "1234567890"
    /// and is accepted because it has exactly 10 digits.
    /// </summary>
    public static string NormalizeBusinessNumber(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length > MaxTerminalsPerStore ||
            text.Any(c => !char.IsAsciiDigit(c) && c != '-' && !char.IsWhiteSpace(c)))
        {
            return "";
        }
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 10 ? digits : "";
    }

    /// <summary>
    /// All-or-nothing: a value over 64 characters, or one with any character other than an ASCII
    /// letter, digit, '-' or '_', becomes empty rather than being trimmed down.
    /// </summary>
    private static string NormalizeId(string? value)
    {
        var text = (value ?? "").Trim();
        return text.Length <= 64 && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
            ? text
            : "";
    }

    internal static string KeepLettersAndDigits(string? value)
    {
        return new string((value ?? "").Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// NICE yields null here. For KPN the merchant id is always used as the business number, and
    /// for other providers a non-blank company number wins over it.
    /// </summary>
    public static PaymentTerminalIdentity? FromVan(VanPaymentSettingsSnapshot settings, string? companyBusinessNumber)
    {
        if (VanProviderIds.IsNice(settings.SelectedProviderId))
        {
            return null;
        }
        var businessNumber = string.Equals(settings.SelectedProviderId, "kpn", StringComparison.OrdinalIgnoreCase)
            ? settings.MerchantId
            : (string.IsNullOrWhiteSpace(companyBusinessNumber) ? settings.MerchantId : companyBusinessNumber!);
        return Normalize(new PaymentTerminalIdentity(
            settings.SelectedProviderId,
            settings.TerminalId,
            businessNumber,
            "",
            "van-settings",
            "",
            VanProviderIds.IsKpn(settings.SelectedProviderId) ? settings.KpnProductSerialNumber : null));
    }

    /// <summary>
    /// Blank wireless CatID and business fields fall back to the VAN terminal and merchant ids.
    /// Stripping leaves only letters and digits, so "123-45-67890" becomes "1234567890" and then
    /// passes the 10-digit check in Normalize.
    /// </summary>
    public static PaymentTerminalIdentity? FromWireless(VanPaymentSettingsSnapshot settings)
    {
        var catId = KeepLettersAndDigits(string.IsNullOrWhiteSpace(settings.WirelessTerminalCatId) ? settings.TerminalId : settings.WirelessTerminalCatId);
        var businessNumber = KeepLettersAndDigits(string.IsNullOrWhiteSpace(settings.WirelessTerminalBusinessNo) ? settings.MerchantId : settings.WirelessTerminalBusinessNo);
        var appCatId = KeepLettersAndDigits(settings.WirelessTerminalAppCatId);
        return Normalize(new PaymentTerminalIdentity(
            "nice",
            catId,
            businessNumber,
            appCatId,
            "apppos",
            "",
            null));
    }

    /// <summary>
    /// An unknown kind gives an empty prefix, so the key starts with ':'. Upper-casing the id makes
    /// ids that differ only in case collide.
    /// </summary>
    public static string Key(string? kind, string? id)
    {
        return $"{NormalizeKind(kind)}:{NormalizeDeviceId(id).ToUpperInvariant()}";
    }

    /// <summary>
    /// Sorting with the ordinal comparer makes the result independent of input order, so two
    /// reports with the same entries produce the same string.
    /// </summary>
    public static string Fingerprint(IEnumerable<CentralPaymentTerminalReportEntry>? entries)
    {
        return string.Join('\n', (entries ?? Array.Empty<CentralPaymentTerminalReportEntry>())
            .Select(e => Key(e.DeviceKind, e.DeviceId) + "|" + Normalize(e.Identity))
            .Order(StringComparer.Ordinal));
    }

    public static string FormatBusinessNumber(string? value)
    {
        var digits = NormalizeBusinessNumber(value);
        return digits.Length == 10
            ? $"{digits[..3]}-{digits[3..5]}-{digits[5..]}"
            : "미등록";
    }

    public static string DeviceLabel(string? kind)
    {
        return NormalizeKind(kind) switch
        {
            Counter => "카운터",
            Kiosk => "키오스크",
            Wireless => "무선결제 앱",
            _ => "결제기기"
        };
    }

    public static bool TryUtc(string? value, out DateTime utc)
    {
        // With RoundtripKind a value ending in Z or an offset keeps its meaning; a value with
        // neither is Unspecified, and ToUniversalTime treats it as local time.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            utc = parsed.ToUniversalTime();
            return true;
        }
        utc = default;
        return false;
    }

    public static readonly TimeSpan PinFreshnessWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Entries with an unknown kind, an empty device id or an unparseable timestamp are dropped.
    /// Duplicates by Key keep the entry whose timestamp string sorts last ordinally. Pinned entries
    /// come first, then the most recent ones, and at most 32 are kept; a list that ends up empty
    /// becomes null.
    /// </summary>
    public static IReadOnlyList<CentralPaymentTerminalSnapshot>? NormalizeStored(IEnumerable<CentralPaymentTerminalSnapshot>? entries)
    {
        if (entries == null)
        {
            return null;
        }
        var normalized = entries
            .Where(e => e != null &&
                        NormalizeKind(e.DeviceKind).Length > 0 &&
                        NormalizeDeviceId(e.DeviceId).Length > 0 &&
                        TryUtc(e.LastSeenAtUtc, out _))
            .Select(e => e with
            {
                DeviceKind = NormalizeKind(e.DeviceKind),
                DeviceId = NormalizeDeviceId(e.DeviceId),
                DeviceName = InputSecurity.NormalizePlainText(e.DeviceName, 80, allowLineBreaks: false),
                Identity = Normalize(e.Identity),
                PinnedIdentity = e.PinnedIdentity == null ? null : Normalize(e.PinnedIdentity),
                Revision = InputSecurity.NormalizeIdentifier(e.Revision, 64),
                PinnedBy = InputSecurity.NormalizePlainText(e.PinnedBy, 80, allowLineBreaks: false),
                LastAlertMessage = InputSecurity.NormalizePlainText(e.LastAlertMessage, 500, allowLineBreaks: false)
            })
            .GroupBy(e => Key(e.DeviceKind, e.DeviceId), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(e => e.LastSeenAtUtc, StringComparer.Ordinal).First())
            .OrderByDescending(e => e.PinnedIdentity != null)
            .ThenByDescending(e => e.LastSeenAtUtc, StringComparer.Ordinal)
            .Take(MaxTerminalsPerStore)
            .ToList();
        return normalized.Count == 0 ? null : normalized;
    }
}
