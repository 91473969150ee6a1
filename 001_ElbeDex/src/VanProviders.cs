/*
 * Maps free-form provider, connection-mode, payment-method and cash-receipt values onto fixed
 * lowercase or code constants. Each Normalize falls back to a default instead of failing, so
 * predicates such as SupportsLiveCardPayment and RequiresVanAuthorization only ever compare
 * canonical values. Cash receipt identifiers are cut to at most 20 digits before masking and
 * purpose-specific validation. CashReceiptDetailSnapshot round-trips through a semicolon-separated
 * key=value summary via ToSummary and Parse.
 */
namespace ElbeDex;

public static class VanProviderIds
{
    public const string Mock = "mock";
    public const string Nice = "nice";
    public const string Kpn = "kpn";
    public const string Kicc = "kicc";
    public const string Kis = "kis";
    public const string Smartro = "smartro";
    public const string Custom = "custom";

    /// <summary>
    /// A new list is built on every call, and GetDisplayName rebuilds it for each lookup.
    /// </summary>
    public static IReadOnlyList<VanProviderOptionSnapshot> CreateDefaultOptions()
    {
        return
        [
            new VanProviderOptionSnapshot(Mock, "테스트 VAN", true, "개발/리허설용 자동 승인"),
            new VanProviderOptionSnapshot(Nice, "NICE정보통신", true),
            new VanProviderOptionSnapshot(Kpn, "KPN(한국결제네트웍스)", true, "Win4POS 모듈 연동"),
            new VanProviderOptionSnapshot(Kicc, "KICC", true),
            new VanProviderOptionSnapshot(Kis, "KIS정보통신", true),
            new VanProviderOptionSnapshot(Smartro, "스마트로", true),
            new VanProviderOptionSnapshot(Custom, "기타/커스텀", true)
        ];
    }

    /// <summary>
    /// The identifier result is lowercased; anything outside the seven known ids becomes Custom
    /// rather than an error.
    /// </summary>
    public static string Normalize(string? providerId)
    {
        var normalized = InputSecurity.NormalizeIdentifier(providerId, 40, Mock).ToLowerInvariant();
        return normalized switch
        {
            Mock or Nice or Kicc or Kpn or Kis or Smartro or Custom => normalized,
            _ => Custom
        };
    }

    public static string GetDisplayName(string? providerId)
    {
        var normalized = Normalize(providerId);
        return CreateDefaultOptions().FirstOrDefault(option =>
            string.Equals(option.ProviderId, normalized, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? "기타/커스텀";
    }

    public static bool SupportsLiveCardPayment(string? providerId)
    {
        var normalized = Normalize(providerId);
        // Only NICE and KPN take live card payments; the mock provider and all others return
        // false.
        return normalized is Nice or Kpn;
    }

    public static bool IsNice(string? providerId) =>
        string.Equals(Normalize(providerId), Nice, StringComparison.OrdinalIgnoreCase);

    public static bool IsKpn(string? providerId) =>
        string.Equals(Normalize(providerId), Kpn, StringComparison.OrdinalIgnoreCase);
}

public static class VanConnectionModes
{
    public const string None = "none";
    public const string Tcp = "tcp";
    public const string Serial = "serial";
    public const string Http = "http";
    public const string Dll = "dll";

    /// <summary>
    /// A fresh array is created on each access; Normalize turns unknown modes into Tcp, so None
    /// must be given explicitly.
    /// </summary>
    public static IReadOnlyList<string> All => [None, Tcp, Serial, Http, Dll];

    public static string Normalize(string? connectionMode)
    {
        var normalized = InputSecurity.NormalizeIdentifier(connectionMode, 20, Tcp).ToLowerInvariant();
        return All.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : Tcp;
    }
}

public static class VanPaymentMethods
{
    public const string Card = "card";
    public const string CashReceipt = "cash-receipt";
    public const string KakaoPay = "kakao-pay";
    public const string NaverPay = "naver-pay";
    private const string SeatCard = "seat-card";

    public static string Normalize(string? paymentMethod)
    {
        // Seat cards are recognized on the raw input first, before identifier normalization can
        // alter it.
        if (PaymentMethodKinds.IsSeatCard(paymentMethod))
        {
            return SeatCard;
        }
        var normalized = InputSecurity.NormalizeIdentifier(paymentMethod, 40, Card).ToLowerInvariant();
        if (normalized is Card or CashReceipt or KakaoPay or NaverPay or SeatCard)
        {
            return normalized;
        }

        // Keyword matching works on the raw input with spaces, hyphens and underscores removed,
        // e.g. "카카오 페이" becomes "카카오페이" and maps to KakaoPay. Kakao is tested before Naver and
        // card, so a value mentioning both kakao and card resolves to KakaoPay.
        var compact = (paymentMethod ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
        if (compact.Contains("카카오", StringComparison.OrdinalIgnoreCase) || compact.Contains("kakao", StringComparison.OrdinalIgnoreCase))
        {
            return KakaoPay;
        }
        if (compact.Contains("네이버", StringComparison.OrdinalIgnoreCase) || compact.Contains("naver", StringComparison.OrdinalIgnoreCase) || compact.Contains("npay", StringComparison.OrdinalIgnoreCase))
        {
            return NaverPay;
        }
        // With no keyword hit, the normalized identifier is returned even if it is not a known
        // method, so callers may see unrecognized values.
        return compact.Contains("카드", StringComparison.OrdinalIgnoreCase) || compact.Contains(Card, StringComparison.OrdinalIgnoreCase)
            ? Card
            : normalized;
    }

    public static bool IsBarcodePayment(string? paymentMethod)
    {
        var normalized = Normalize(paymentMethod);
        // Only the two wallet methods count as barcode payments.
        return normalized is KakaoPay or NaverPay;
    }

    public static bool RequiresVanAuthorization(string? paymentMethod)
    {
        var normalized = Normalize(paymentMethod);
        // Cash receipts and seat cards skip VAN authorization; card and both wallets need it.
        return normalized is Card or KakaoPay or NaverPay;
    }

    public static bool IsCashReceipt(string? paymentMethod) =>
        string.Equals(Normalize(paymentMethod), CashReceipt, StringComparison.OrdinalIgnoreCase);
}

public static class CashReceiptPurposes
{
    // 국세청: 소득공제 01, 지출증빙 02, 자진발급 03
    public const string IncomeDeduction = "01";
    public const string BusinessExpense = "02";
    public const string SelfIssue = "03";

    public static string Normalize(string? purpose)
    {
        // Only digits count, so "2", "02" and "purpose 02" all give "02", while "", "1" or "12"
        // fall to income deduction.
        var digits = new string((purpose ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits switch
        {
            "2" or BusinessExpense => BusinessExpense,
            "3" or SelfIssue => SelfIssue,
            _ => IncomeDeduction
        };
    }

    public static string GetDisplayName(string? purpose) => Normalize(purpose) switch
    {
        BusinessExpense => "지출증빙",
        SelfIssue => "자진발급",
        _ => "소득공제"
    };
}

public static class CashReceiptInputMethods
{
    public const string PosInput = "P";
    public const string Keyin = "K";
    public const string Card = "C";
    public const string Touch = "T";
    public const string NoCard = "N";

    public static string Normalize(string? inputMethod)
    {
        // Input is trimmed and uppercased; empty or unknown values become POS input "P".
        var normalized = (inputMethod ?? string.Empty).Trim().ToUpperInvariant();
        return normalized is Keyin or Card or Touch or NoCard ? normalized : PosInput;
    }

    /// <summary>
    /// Only "N" (no card) lets a receipt go without a customer identifier.
    /// </summary>
    public static bool RequiresIdentifier(string? inputMethod) =>
        !string.Equals(Normalize(inputMethod), NoCard, StringComparison.Ordinal);
}

public static class CashReceiptIdentifiers
{
    // 국세청 자진발급 번호입니다.
    public const string SelfIssueNumber = "0100001234";

    /// <summary>
    /// Non-digits are dropped and only the first 20 digits are kept.
    /// </summary>
    public static string NormalizeDigits(string? value) =>
        new string((value ?? string.Empty).Where(char.IsDigit).Take(20).ToArray());

    public static string Mask(string? value)
    {
        var digits = NormalizeDigits(value);
        if (digits.Length == 0)
        {
            return string.Empty;
        }
        // Short values keep at most their last four digits: "1234" gives "****" and "12345678"
        // gives "****5678". Longer ones keep three leading and four trailing digits, e.g.
        // "12345678901" gives "123****8901".
        if (digits.Length <= 8)
        {
            return digits.Length <= 4
                ? new string('*', digits.Length)
                : new string('*', digits.Length - 4) + digits[^4..];
        }
        return digits[..3] + new string('*', digits.Length - 7) + digits[^4..];
    }

    /// <summary>
    /// An empty identifier is rejected first. Self-issue must match the fixed number exactly,
    /// business expense needs exactly 10 digits, and every other purpose needs 10 to 19 digits. A
    /// 20-digit input fails because NormalizeDigits keeps 20.
    /// </summary>
    public static bool TryValidate(string? purpose, string? identifier, out string errorMessage)
    {
        var digits = NormalizeDigits(identifier);
        if (digits.Length == 0)
        {
            errorMessage = "고객 식별번호를 입력해 주세요.";
            return false;
        }

        var normalized = CashReceiptPurposes.Normalize(purpose);
        if (string.Equals(normalized, CashReceiptPurposes.SelfIssue, StringComparison.Ordinal))
        {
            if (!string.Equals(digits, SelfIssueNumber, StringComparison.Ordinal))
            {
                errorMessage = "자진발급은 국세청 자진발급 번호(0100001234)로만 발급됩니다.";
                return false;
            }
        }
        else if (string.Equals(normalized, CashReceiptPurposes.BusinessExpense, StringComparison.Ordinal))
        {
            if (digits.Length != 10)
            {
                errorMessage = "지출증빙은 사업자등록번호 10자리를 입력해 주세요.";
                return false;
            }
        }
        else if (digits.Length is < 10 or > 19)
        {
            errorMessage = "소득공제는 휴대전화번호(10~11자리) 또는 현금영수증카드 번호를 입력해 주세요.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }
}

public sealed record CashReceiptDetailSnapshot(
    string Purpose = CashReceiptPurposes.IncomeDeduction,
    string MaskedIdentifier = "",
    string ApprovalDate = "",
    string InputMethod = CashReceiptInputMethods.PosInput)
{
    public string PurposeDisplayName => CashReceiptPurposes.GetDisplayName(Purpose);

    /// <summary>
    /// Asterisks are written as x so Parse can restore the mask. Purpose and input method are
    /// normalized again, so a hand-built record still yields canonical codes.
    /// </summary>
    public string ToSummary()
    {
        return string.Join(";",
            "kind=cash-receipt",
            "purpose=" + CashReceiptPurposes.Normalize(Purpose),
            "identifier=" + InputSecurity.NormalizeIdentifier(MaskedIdentifier.Replace("*", "x", StringComparison.Ordinal), 40, string.Empty),
            "approvalDate=" + InputSecurity.NormalizeIdentifier(ApprovalDate, 12, string.Empty),
            "inputMethod=" + CashReceiptInputMethods.Normalize(InputMethod));
    }

    /// <summary>
    /// Missing fields come back empty, so purpose defaults to "01" and input method to "P"; the
    /// approval date keeps only its digits.
    /// </summary>
    public static CashReceiptDetailSnapshot Parse(string? summary)
    {
        return new CashReceiptDetailSnapshot(
            CashReceiptPurposes.Normalize(ReadField(summary, "purpose")),
            ReadField(summary, "identifier").Replace("x", "*", StringComparison.OrdinalIgnoreCase),
            new string(ReadField(summary, "approvalDate").Where(char.IsDigit).ToArray()),
            CashReceiptInputMethods.Normalize(ReadField(summary, "inputMethod")));
    }

    /// <summary>
    /// Both ';' and '&amp;' separate pairs, keys match case-insensitively and the first match wins.
    /// Only the first '=' splits, so values may contain '='; pairs with no key are skipped.
    /// </summary>
    private static string ReadField(string? summary, string name)
    {
        foreach (var pair in (summary ?? string.Empty).Split(';', '&'))
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }
            if (string.Equals(pair[..separatorIndex].Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return pair[(separatorIndex + 1)..].Trim();
            }
        }
        return string.Empty;
    }
}

/// <summary>
/// Options are enabled and have an empty memo unless stated otherwise.
/// </summary>
public sealed record VanProviderOptionSnapshot(
    string ProviderId,
    string DisplayName,
    bool IsEnabled = true,
    string Memo = "");
