/*
 * Reduces any mode string to one of two fixed values.
 */
namespace ElbeDex;

/// <summary>mode 僅有兩值；不是 random 一律視為 sequential。</summary>
public static class ImageNoticeModes
{
    public const string Sequential = "sequential";
    public const string Random = "random";

    /// <summary>
    /// Null, blank or unknown input becomes sequential, while " RANDOM " trims and matches
    /// case-insensitively to random.
    /// </summary>
    public static string Normalize(string? mode) =>
        string.Equals((mode ?? string.Empty).Trim(), Random, System.StringComparison.OrdinalIgnoreCase) ? Random : Sequential;
}
