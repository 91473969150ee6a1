using System;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 금액 관련 계산.
/// </summary>
public static class KpnWin4PosAmounts
{
    public const int DefaultVatRatePercent = 10;

    /// <summary>
    /// 총액에서 부가세를 분리한다.
    /// 부가세 = 총액 - 총액 / 1.1 의 반올림 - 전부 원 단위.
    /// </summary>
    public static (int VatAmount, int NetAmount) SplitVat(int amount, int vatRatePercent = DefaultVatRatePercent)
    {
        // Negative totals are treated as 0, so the result never contains negative amounts.
        var total = Math.Max(0, amount);
        var rate = Math.Clamp(vatRatePercent, 0, 100);
        if (total == 0 || rate == 0)
        {
            return (0, total);
        }

        // Net = total / (1 + rate), rounded half away from zero, and VAT is the remainder, so VAT
        // + net always equals the total. Example: 11000 at 10% gives net 10000, VAT 1000; 1000
        // gives 909.09, so net 909, VAT 91. The multiplication is done in double, so large ints do
        // not overflow.
        var net = (int)Math.Round(total * 100d / (100d + rate), MidpointRounding.AwayFromZero);
        // The clamp keeps net within 0 to total, so the VAT amount can never be negative.
        net = Math.Clamp(net, 0, total);
        return (total - net, net);
    }

    /// <summary>금액 문자열(공백 없는 정수) — Win4POS 명령문 값 형식.</summary>
    public static string FormatAmount(int amount) =>
        Math.Max(0, amount).ToString(CultureInfo.InvariantCulture);

    /// <summary>할부개월 문자열: 두 자리 0 채움(일시불은 "00").</summary>
    public static string FormatInstallment(int months) =>
        Math.Clamp(months, 0, 99).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// 승인일 6자리(yyMMdd)로 정규화. 숫자만 남겨 6자리는 그대로, 8자리는 앞 두 자리를 떼고,
    /// 12자리는 앞 6자리, 14자리는 3~8번째 자리를 쓴다. 해석 불가면 빈 문자열.
    /// </summary>
    public static string NormalizeApprovalDate(string? value)
    {
        // All non-digit characters are dropped first, so "2024-01-05" and "20240105" normalize the
        // same way.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        // 8 digits are read as yyyyMMdd, 12 as yyMMddHHmmss, and 14 as yyyyMMddHHmmss. Each case
        // takes the yyMMdd part, e.g. "20240105" gives "240105".
        var yyMMdd = digits.Length switch
        {
            6 => digits,
            12 => digits[..6],
            8 => digits[2..],
            14 => digits[2..8],
            _ => string.Empty,
        };

        // An impossible date of the correct length, such as month 13, yields an empty string
        // instead of the digits.
        return DateTime.TryParseExact(
            yyMMdd, "yyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _) ? yyMMdd : string.Empty;
    }
}

/// <summary>Win4POS 현금영수증 용도 값 선정.</summary>
public static class KpnWin4PosCashReceiptUsage
{
    /// <summary>
    /// 용도와 식별번호로 고른다: 화면 입력 00 개인·01 사업자, 자동 97 개인·98 사업자, 자진발급 99.
    /// </summary>
    public const string PersonalScreenInput = "00";

    /// <summary>
    /// This string doubles as the required prefix for auto-detected personal identifiers in
    /// IsAutoIdentifier.
    /// </summary>
    public const string BusinessScreenInput = "01";
    public const string PersonalAuto = "97";
    public const string BusinessAuto = "98";
    public const string SelfIssue = "99";

    /// <summary>
    /// <see cref="KpnWin4PosCashReceiptUsage.IsAutoIdentifier"/> 자동 판별 자릿수 상한.
    /// </summary>
    public const int MaxAutoIdentifierDigits = 13;

    /// <summary>
    /// Together with the branch rules below, only 10 or 11 digits can actually qualify as auto.
    /// MaxAutoIdentifierDigits only rejects longer input early.
    /// </summary>
    public const int MinAutoIdentifierDigits = 10;

    /// <summary>
    /// 식별번호로 자동(97·98) 발급할 수 있는지.
    /// </summary>
    public static bool IsAutoIdentifier(string? purpose, string? identifierNumber)
    {
        var raw = CashReceiptIdentifiers.NormalizeDigits(identifierNumber);
        if (raw.Length < MinAutoIdentifierDigits || raw.Length > MaxAutoIdentifierDigits)
        {
            return false;
        }

        // Purpose "02" accepts exactly 10 digits, and "03" never auto-issues. Any other purpose
        // needs 10 or 11 digits starting with "01".
        return CashReceiptPurposes.Normalize(purpose) switch
        {
            "02" => raw.Length == 10,
            "03" => false,
            _ => raw.Length is 10 or 11 && raw.StartsWith(BusinessScreenInput, StringComparison.Ordinal),
        };
    }

    /// <summary>현금영수증 용도·식별번호로 Win4POS 용도 파라미터값을 정한다.</summary>
    public static string Resolve(string? purpose, string? identifierNumber)
    {
        var normalized = CashReceiptPurposes.Normalize(purpose);
        var auto = IsAutoIdentifier(purpose, identifierNumber);

        // Purpose "03" always maps to 99, whatever identifier is supplied. The other purposes pick
        // auto or screen input from IsAutoIdentifier.
        return normalized switch
        {
            "03" => SelfIssue,
            "02" => auto ? BusinessAuto : BusinessScreenInput,
            _ => auto ? PersonalAuto : PersonalScreenInput,
        };
    }

    /// <summary>97·98·99 자동/자진발급 값이면 식별번호가 필요하다.</summary>
    public static bool RequiresIdentifier(string usage) =>
        usage is PersonalAuto or BusinessAuto or SelfIssue;
}
