/*
 * Sorts free-form product kind text into three canonical values: option, set or single. Matching
 * trims the input, ignores case and accepts aliases. Anything unrecognized, including null or
 * empty, falls back to single.
 */
namespace ElbeDex;

/// <summary>상품 유형 — DB product_kind(single/option/set) 및 관리자 프리셋 값.</summary>
public static class ProductCatalogProductKinds
{
    public const string Single = "single";
    public const string Option = "option";
    public const string Set = "set";

    public static bool IsOption(string? productKind)
    {
        var kind = (productKind ?? string.Empty).Trim();
        // For example, " OPTION-Product " trims to "OPTION-Product", which equals "option-product"
        // ignoring case, so this returns true.
        return string.Equals(kind, Option, StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "option-product", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "옵션상품", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSet(string? productKind)
    {
        var kind = (productKind ?? string.Empty).Trim();
        return string.Equals(kind, Set, StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "set-product", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "세트상품", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unknown text such as "bundle" counts as single here.
    /// </summary>
    public static bool IsSingle(string? productKind) =>
        !IsOption(productKind) && !IsSet(productKind);

    /// <summary>
    /// For example, "set-product" returns "set".
    /// </summary>
    public static string Normalize(string? productKind)
    {
        if (IsOption(productKind)) return Option;
        if (IsSet(productKind)) return Set;
        return Single;
    }
}
