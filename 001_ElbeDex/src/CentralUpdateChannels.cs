/*
 * Reduces any channel text to one of two constants, choosing public unless the input is "private"
 * ignoring case and surrounding spaces.
 */
namespace ElbeDex;

/// <summary>
/// The stores' release channel: "public" or "private".
/// </summary>
public static class CentralUpdateChannels
{
    public const string Public = "public";
    public const string Private = "private";

    /// <summary>
    /// Null, empty or unknown input yields Public.
    /// </summary>
    public static string Normalize(string? channel)
    {
        return string.Equals((channel ?? string.Empty).Trim(), Private, StringComparison.OrdinalIgnoreCase)
            ? Private
            : Public;
    }

    public static bool IsPrivate(string? channel)
    {
        return Normalize(channel) == Private;
    }
}
