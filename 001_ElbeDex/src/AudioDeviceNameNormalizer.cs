/*
 * Cleans audio output device friendly names so they can be stored, displayed and compared.
 * NormalizeForStorage first removes disconnected markers (the DisconnectedDisplayText wording,
 * with any spacing) from either end, then removes short numeric port prefixes. CreateMatchKey
 * builds on that by collapsing whitespace and lowercasing. IsSameDeviceName compares those keys
 * ordinally.
 */
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed record ClientAudioRenderDeviceSnapshot(
    string DeviceId,
    string FriendlyName);

public static class AudioDeviceNameNormalizer
{
    public const string DisconnectedDisplayText = "(연결 안 됨)";

    /// <summary>
    /// Removes one to three digits and a dash at the start, so "2 - Speakers" becomes "Speakers".
    /// </summary>
    private static readonly Regex PortPrefixRegex = new(
        @"^\s*\d{1,3}\s*-\s*",
        RegexOptions.Compiled);

    private static readonly Regex InnerPortPrefixRegex = new(
        @"\(\s*\d{1,3}\s*-\s*",
        RegexOptions.Compiled);

    private static readonly Regex WhitespaceRegex = new(
        @"\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// Removes one or more repeated markers as a single match.
    /// </summary>
    private static readonly Regex LeadingDisconnectedStatusRegex = new(
        @"^(?:\s*\(\s*연결\s*안\s*됨\s*\))+\s*",
        RegexOptions.Compiled);

    private static readonly Regex TrailingDisconnectedStatusRegex = new(
        @"(?:\s*\(\s*연결\s*안\s*됨\s*\))+\s*$",
        RegexOptions.Compiled);

    public static string StripPortPrefix(string? friendlyName)
    {
        var trimmed = (friendlyName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var normalized = PortPrefixRegex.Replace(trimmed, string.Empty);
        normalized = InnerPortPrefixRegex.Replace(normalized, "(");
        normalized = normalized.Trim();
        // If stripping leaves nothing, as with "12 -", the trimmed input is returned instead of an
        // empty name.
        return normalized.Length == 0
            ? trimmed
            : normalized;
    }

    public static string StripDisconnectedStatus(string? friendlyName)
    {
        var trimmed = (friendlyName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var normalized = LeadingDisconnectedStatusRegex.Replace(trimmed, string.Empty);
        normalized = TrailingDisconnectedStatusRegex.Replace(normalized, string.Empty);
        return normalized.Trim();
    }

    public static string NormalizeForStorage(string? friendlyName)
    {
        // Markers are stripped first so that a port prefix behind a leading marker ends up at the
        // start, where PortPrefixRegex can match it.
        return StripPortPrefix(StripDisconnectedStatus(friendlyName));
    }

    public static string CreateDisconnectedDisplayName(string? friendlyName)
    {
        var normalized = NormalizeForStorage(friendlyName);
        // A blank or null name yields the marker text alone.
        return normalized.Length == 0
            ? DisconnectedDisplayText
            : $"{normalized} {DisconnectedDisplayText}";
    }

    public static string CreateMatchKey(string? friendlyName)
    {
        var normalized = NormalizeForStorage(friendlyName);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        return WhitespaceRegex.Replace(normalized, " ").Trim().ToLowerInvariant();
    }

    public static bool IsSameDeviceName(string? left, string? right)
    {
        var leftKey = CreateMatchKey(left);
        // An empty key never matches, so two blank names are not treated as the same device.
        return leftKey.Length > 0 && string.Equals(leftKey, CreateMatchKey(right), StringComparison.Ordinal);
    }
}
