namespace ElbeDex;

/// <summary>
/// When an RF button is sent by seat occupancy: "occupied", "empty", "always", or "manual"
/// (never sent automatically), which any other or empty value falls back to.
/// </summary>
public static class RfSeatOccupancyConditions
{
    public const string Occupied = "occupied";
    public const string Empty = "empty";
    public const string Always = "always";
    public const string Manual = "manual";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is Occupied or Empty or Always ? normalized : Manual;
    }
}
