namespace ElbeDex;

/// <summary>
/// Button set of an RF remote profile: "ceiling-fan", "custom", or the two-button "power" set,
/// which any other or empty value falls back to.
/// </summary>
public static class RfRemoteModes
{
    public const string Power = "power";
    public const string CeilingFan = "ceiling-fan";
    public const string Custom = "custom";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is CeilingFan or Custom ? normalized : Power;
    }
}
