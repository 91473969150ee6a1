/*
 * Turns rule source and comparison strings into canonical values and maps them to Korean labels;
 * every helper normalizes first, so null, blank or unknown input falls back to indoor or gte.
 */
namespace ElbeDex;

public static class IrRemoteTemperatureRuleSources
{
    public const string Indoor = "indoor";
    public const string Outdoor = "outdoor";
    public const string TotalSeats = "total-seats";
    public const string MappedSeats = "mapped-seats";

    /// <summary>
    /// Trims and matches case-insensitively: " OUTDOOR " yields outdoor, while null or "foo" yields
    /// indoor.
    /// </summary>
    public static string Normalize(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.Equals(text, Outdoor, StringComparison.OrdinalIgnoreCase))
        {
            return Outdoor;
        }

        if (string.Equals(text, TotalSeats, StringComparison.OrdinalIgnoreCase))
        {
            return TotalSeats;
        }

        if (string.Equals(text, MappedSeats, StringComparison.OrdinalIgnoreCase))
        {
            return MappedSeats;
        }

        return Indoor;
    }

    /// <summary>
    /// True only for the two seat-count sources; indoor, outdoor and unknown values give false.
    /// </summary>
    public static bool IsSeatCountSource(string value)
    {
        var normalized = Normalize(value);
        return normalized == TotalSeats || normalized == MappedSeats;
    }

    public static string ToDisplayName(string value)
    {
        return Normalize(value) switch
        {
            Outdoor => "외부온도",
            TotalSeats => "전체좌석이용수",
            MappedSeats => "맵핑좌석이용수",
            _ => "내부온도",
        };
    }
}

public static class IrRemoteTemperatureRuleComparisons
{
    public const string AtOrAbove = "gte";
    public const string AtOrBelow = "lte";

    /// <summary>
    /// Only lte, ignoring case and surrounding spaces, gives AtOrBelow; anything else, including
    /// null, gives gte.
    /// </summary>
    public static string Normalize(string value)
    {
        var text = (value ?? string.Empty).Trim();
        return string.Equals(text, AtOrBelow, StringComparison.OrdinalIgnoreCase)
            ? AtOrBelow
            : AtOrAbove;
    }

    public static string ToDisplayName(string value)
    {
        return Normalize(value) == AtOrBelow ? "이하면" : "이상이면";
    }
}
