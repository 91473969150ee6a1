/*
 * Cleans per-product member discount lists and computes the price a member pays for a product.
 * Normalize produces a deduplicated, capped list with normalized identifiers, types and clamped
 * values. ResolveDiscountedPrice looks for an enabled rule matching the product and otherwise
 * falls back to the grade-wide percentage. Both paths that apply a percentage go through
 * ApplyPercentDiscount.
 */
namespace ElbeDex;

/// <summary>상품별 회원 할인율 정본입니다.</summary>
public sealed record MemberProductDiscountSnapshot(
    string ProductId,
    string ProductName,
    string DiscountType,
    int DiscountValue,
    bool IsEnabled = true);

/// <summary>할인 형식 정본.</summary>
public static class MemberProductDiscountTypes {
    public const string Percent = "percent";
    public const string Amount = "amount";

    /// <summary>
    /// Only a trimmed, case-insensitive match of "amount" yields Amount; null, blank or any other
    /// text falls back to Percent.
    /// </summary>
    public static string Normalize(string? value) {
        return string.Equals(value?.Trim(), Amount, StringComparison.OrdinalIgnoreCase)
            ? Amount
            : Percent;
    }
}

/// <summary>할인 정규화·해석 정본.</summary>
public static class MemberProductDiscountDefaults {
    public const int MaxEntries = 200;

    public const int MaxPercent = 100;

    public const int MaxAmount = 1000000;

    public static List<MemberProductDiscountSnapshot> Normalize(
        IEnumerable<MemberProductDiscountSnapshot> discounts) {
        List<MemberProductDiscountSnapshot> normalized = [];
        // A null sequence is treated as empty, so the result is an empty list.
        foreach (MemberProductDiscountSnapshot? discount in discounts
            ?? Array.Empty<MemberProductDiscountSnapshot>()) {
            if (discount == null) {
                continue;
            }
            string productId = InputSecurity.NormalizeIdentifier(discount.ProductId, 80);
            // Entries with a blank identifier or a zero or negative value are dropped rather than
            // clamped up to 1.
            if (string.IsNullOrWhiteSpace(productId) || discount.DiscountValue <= 0) {
                continue;
            }
            string type = MemberProductDiscountTypes.Normalize(discount.DiscountType);
            int value = type == MemberProductDiscountTypes.Percent
                ? Math.Clamp(discount.DiscountValue, 1, MaxPercent)
                : Math.Clamp(discount.DiscountValue, 1, MaxAmount);
            // A later entry for the same product ID, compared case-insensitively, replaces the
            // earlier one and moves to the end, so the last occurrence wins.
            normalized.RemoveAll(existing =>
                string.Equals(existing.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            normalized.Add(discount with {
                ProductId = productId,
                ProductName = InputSecurity.NormalizePlainText(discount.ProductName, 120),
                DiscountType = type,
                DiscountValue = value
            });
        }

        // The cap is applied after deduplication and keeps the first 200 entries in their current
        // order.
        if (normalized.Count > MaxEntries) {
            normalized.RemoveRange(MaxEntries, normalized.Count - MaxEntries);
        }
        return normalized;
    }

    /// <summary>
    /// 상품별 할인을 적용한 가격을 계산합니다.
    /// 정률은 정수 연산 특성상 소수점 이하를 절사하며, 곱셈은 long으로 계산해 오버플로를 막습니다.
    /// </summary>
    public static int ResolveDiscountedPrice(
        int effectivePrice,
        IReadOnlyList<MemberProductDiscountSnapshot>? discounts,
        string? productId) {
        return ResolveDiscountedPrice(effectivePrice, discounts, productId, 0);
    }

    /// <summary>
    /// 개별 할인 규칙이 있으면 등급 할인보다 우선하고,
    /// 없으면 등급의 일괄 할인율로 할인가를 계산합니다.
    /// </summary>
    public static int ResolveDiscountedPrice(
        int effectivePrice,
        IReadOnlyList<MemberProductDiscountSnapshot>? discounts,
        string? productId,
        int gradeDiscountPercent) {
        int basePrice = Math.Max(0, effectivePrice);
        if (basePrice == 0) {
            return basePrice;
        }
        string normalizedProductId = (productId ?? string.Empty).Trim();
        // Disabled rules are skipped, so a disabled match falls through to the grade discount.
        MemberProductDiscountSnapshot? discount = normalizedProductId.Length == 0 || discounts == null
            ? null
            : discounts.FirstOrDefault(item =>
                item != null
                && item.IsEnabled
                && string.Equals((item.ProductId ?? string.Empty).Trim(), normalizedProductId,
                    StringComparison.OrdinalIgnoreCase));
        if (discount == null) {
            int percent = Math.Clamp(gradeDiscountPercent, 0, MaxPercent);
            return percent == 0 ? basePrice : ApplyPercentDiscount(basePrice, percent);
        }
        // An amount discount is subtracted and floored at zero, so 3000 minus 5000 returns 0.
        return MemberProductDiscountTypes.Normalize(discount.DiscountType) == MemberProductDiscountTypes.Amount
            ? Math.Max(0, basePrice - Math.Max(0, discount.DiscountValue))
            : ApplyPercentDiscount(basePrice, Math.Clamp(discount.DiscountValue, 0, MaxPercent));
    }

    public static int ApplyPercentDiscount(int basePrice, int percent) {
        // The result is truncated by integer division, so 9999 at 15% gives 9999*85/100 = 8499.
        // The long multiplication avoids int overflow.
        return Math.Max(0, (int)((long)basePrice * (MaxPercent - percent) / MaxPercent));
    }
}
