/*
 * Holds the fixed set of payment announcement texts and checks incoming text against it. IsAllowed
 * normalizes the text and accepts it when it equals a normalized fixed text or is a cash-change
 * message. A cash-change message is checked by stripping the prefix and suffix, parsing the Korean
 * number words back into an integer, and accepting only if CashChangeText rebuilds exactly the
 * same string. KoreanNumber and TryParseKoreanNumber are the two directions of that round trip.
 */
using System.Text;

namespace ElbeDex;

public static class WirelessPaymentAnnouncements
{
    /// <summary>
    /// IsCashChangeText strips this prefix and the suffix below to reach the amount words.
    /// </summary>
    public const string CashChangePrefix = "현금 결제 주문건으로 ";
    public const string CashChangeSuffix = "원 거스름돈 있습니다.";
    public const int MaxCashChangeAmount = 100000;
    /// <summary>
    /// Digit words for one to nine: digit d is Digits[d - 1], and zero has no word.
    /// </summary>
    private const string Digits = "일이삼사오육칠팔구";

    public static IReadOnlyList<string> Texts { get; } =
    [
        "가온링크 아이디와 비밀번호를 입력하시고 로그인해 주세요.",
        "카운터 프로그램에서 단말기 승인을 해 주세요.",
        "단말기 승인이 완료되었습니다.",
        "연동하실 매장을 선택해 주세요.",
        "선택된 매장으로 연동이 완료되었습니다.",
        "정상적으로 로그아웃 되었습니다.",
        "상품 주문이 들어왔습니다.",
        "결제가 완료된 주문건입니다.",
        "카드결제가 필요한 주문입니다.",
        "현금 결제 주문건이며 거스름돈이 없습니다.",
        "전달완료 카운터 반영 확인되었습니다.",
        "상품 목록으로 이동합니다.",
        "영수증이 인쇄되었습니다.",
        "카드를 단말기에 꽂거나 대 주세요.",
        "결제가 완료되었습니다.",
        "결제 중 오류가 발생했습니다. 단말기 또는 카드를 확인해 주세요.",
        "결제 취소 요청이 들어왔습니다.",
        "취소할 카드를 단말기에 꽂거나 대 주세요.",
        "결제가 취소되었습니다.",
        "결제 취소가 실패되었습니다. 카드를 확인해 주세요."
    ];

    public static bool IsAllowed(string? text)
    {
        var normalized = ClientEntryRestrictionAnnouncementPolicy.NormalizeText(text);
        // Text that is empty after normalization is never allowed.
        if (normalized.Length == 0) return false;
        return Texts.Any(allowed => string.Equals(ClientEntryRestrictionAnnouncementPolicy.NormalizeText(allowed), normalized, StringComparison.Ordinal))
            || IsCashChangeText(normalized);
    }

    public static string? CashChangeText(int amount)
    {
        // Only positive multiples of ten up to MaxCashChangeAmount produce text, so 0 or 15 give
        // null.
        if (amount <= 0 || amount > MaxCashChangeAmount || amount % 10 != 0) return null;
        return $"{CashChangePrefix}{KoreanNumber(amount)}{CashChangeSuffix}";
    }

    /// <summary>
    /// Example: 12340 splits into tenThousands 1 and rest 2340, giving 만 followed by 이천삼백사십. A
    /// leading one before a unit is left out.
    /// </summary>
    public static string KoreanNumber(int value)
    {
        if (value is < 1 or > 99999999) throw new ArgumentOutOfRangeException(nameof(value));
        var builder = new StringBuilder();
        var tenThousands = value / 10000;
        var rest = value % 10000;
        if (tenThousands > 0)
        {
            if (tenThousands > 1) AppendFourDigits(builder, tenThousands);
            builder.Append('만');
        }
        if (rest > 0) AppendFourDigits(builder, rest);
        return builder.ToString();
    }

    /// <summary>
    /// A zero digit adds nothing, and a digit of one writes only its unit.
    /// </summary>
    private static void AppendFourDigits(StringBuilder builder, int value)
    {
        foreach (var (divisor, unit) in new[] { (1000, '천'), (100, '백'), (10, '십') })
        {
            var digit = value / divisor % 10;
            if (digit <= 0) continue;
            if (digit > 1) builder.Append(Digits[digit - 1]);
            builder.Append(unit);
        }
        var remainder = value % 10;
        if (remainder > 0) builder.Append(Digits[remainder - 1]);
    }

    private static bool IsCashChangeText(string normalized)
    {
        if (normalized.Length <= CashChangePrefix.Length + CashChangeSuffix.Length ||
            !normalized.StartsWith(CashChangePrefix, StringComparison.Ordinal) ||
            !normalized.EndsWith(CashChangeSuffix, StringComparison.Ordinal)) return false;
        var words = normalized[CashChangePrefix.Length..^CashChangeSuffix.Length];
        // The round trip rejects spellings that are not canonical. For example, 일천 parses to 1000,
        // but 1000 renders as 천, so it fails.
        return TryParseKoreanNumber(words, out var amount) &&
               string.Equals(CashChangeText(amount), normalized, StringComparison.Ordinal);
    }

    private static bool TryParseKoreanNumber(string words, out int value)
    {
        value = 0;
        if (words.Length is < 1 or > 16) return false;
        long total = 0, section = 0;
        var pendingDigit = 0;
        var sawManwon = false;
        foreach (var character in words)
        {
            // pendingDigit holds a digit word that is waiting for its unit, so two digit words in
            // a row fail.
            var digit = Digits.IndexOf(character);
            if (digit >= 0)
            {
                if (pendingDigit != 0) return false;
                pendingDigit = digit + 1;
                continue;
            }
            var place = character switch { '십' => 10, '백' => 100, '천' => 1000, _ => 0 };
            if (place > 0)
            {
                // A unit with no digit before it counts as one, so 천 alone is 1000.
                section += (pendingDigit == 0 ? 1 : pendingDigit) * place;
                pendingDigit = 0;
            }
            else if (character == '만' && !sawManwon)
            {
                // 만 closes the lower section and multiplies it by 10000. A bare 만 means 10000, and
                // a second 만 falls through to failure.
                section += pendingDigit;
                pendingDigit = 0;
                total = (section == 0 ? 1 : section) * 10000;
                section = 0;
                sawManwon = true;
            }
            else return false;
        }
        // A trailing digit with no unit adds its own value.
        total += section + pendingDigit;
        if (total is < 1 or > int.MaxValue) return false;
        value = (int)total;
        return true;
    }
}
