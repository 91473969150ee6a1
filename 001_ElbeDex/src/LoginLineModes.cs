/*
 * Reduces a login line mode to one of two values, with dedicated as the default, and gives the
 * Korean label for each.
 */
namespace ElbeDex;

public static class LoginLineModes
{
    public const string Dedicated = "dedicated";
    public const string General = "general";

    public static string Normalize(string? mode)
    {
        // Only "general" after trimming, in any letter case, yields General; null, blank or any
        // other text yields Dedicated.
        return string.Equals((mode ?? string.Empty).Trim(), General, StringComparison.OrdinalIgnoreCase)
            ? General
            : Dedicated;
    }

    public static bool IsGeneral(string? mode)
    {
        return string.Equals(Normalize(mode), General, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetDisplayName(string? mode)
    {
        return IsGeneral(mode) ? "일반선" : "전용선";
    }
}
