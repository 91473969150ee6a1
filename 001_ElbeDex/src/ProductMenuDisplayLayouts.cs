/*
 * Folds a menu display layout value to either category-shelf or default, ignoring case and
 * padding, and gives its label. Null and unknown values count as default.
 */
namespace ElbeDex;

public static class ProductMenuDisplayLayouts
{
    public const string Default = "default";
    public const string CategoryShelf = "category-shelf";

    public static string Normalize(string? layout)
    {
        return (layout ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            CategoryShelf => CategoryShelf,
            _ => Default
        };
    }

    public static string ToDisplayName(string? layout)
    {
        return Normalize(layout) == CategoryShelf ? "분류별진열형" : "기본형";
    }
}
