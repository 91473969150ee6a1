/*
 * Records whether staff sales are restricted and which staff, product categories and product IDs
 * apply; Unrestricted builds the off state with only active staff names filled in.
 */
namespace ElbeDex;

public sealed record StaffProductSaleRestrictionContext(
    bool IsRestricted,
    IReadOnlyList<string> ActiveStaffNames,
    IReadOnlyList<string> ExcludedProductCategories,
    IReadOnlyList<string> ExcludedProductIds)
{
    public static StaffProductSaleRestrictionContext Unrestricted(IEnumerable<string>? activeStaffNames = null)
        => new(
            false,
            NormalizeValues(activeStaffNames, 200),
            Array.Empty<string>(),
            Array.Empty<string>());

    /// <summary>
    /// Trims values, drops blanks and case-insensitive duplicates, sorts ignoring case, and keeps
    /// at most maxCount; null input gives an empty list.
    /// </summary>
    internal static List<string> NormalizeValues(IEnumerable<string>? values, int maxCount)
        => (values ?? Array.Empty<string>())
            .Select(value => (value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .ToList();
}
