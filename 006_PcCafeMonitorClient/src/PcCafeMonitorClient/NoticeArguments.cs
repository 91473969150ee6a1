/*
 * Scans the arguments once, noting whether the notice switch appears anywhere and taking directory
 * and marker values either from the following argument or from after an equals sign. A later
 * occurrence replaces an earlier one. Only when the notice switch was seen are the values trimmed
 * of spaces and quotes, with blanks turned into null.
 */
namespace PcCafeMonitorClient;

/// <summary>
/// Turns the client's -notice command line into overrides. Returns false when the
/// switch is absent, so a normal login start never sees these values.
/// </summary>
internal static class NoticeArguments
{
    public const string NoticeSwitch = "--notice";
    public const string DirectorySwitch = "--dir";
    public const string MarkerSwitch = "--marker";

    public static bool TryParse(IReadOnlyList<string> args, out NoticeLaunchOptions options)
    {
        // Assigned first so a false return still leaves both values null.
        options = new NoticeLaunchOptions(null, null);
        var sawSwitch = false;
        string? directory = null;
        string? marker = null;

        for (var i = 0; i < args.Count; i++)
        {
            var current = args[i] ?? string.Empty;

            if (string.Equals(current, NoticeSwitch, StringComparison.OrdinalIgnoreCase))
            {
                sawSwitch = true;
                continue;
            }

            if (string.Equals(current, DirectorySwitch, StringComparison.OrdinalIgnoreCase))
            {
                // A following argument that starts with "--" is treated as the next switch, so
                // "--dir --notice" leaves directory unset and the loop still sees --notice.
                if (i + 1 < args.Count && !(args[i + 1] ?? string.Empty).StartsWith("--", StringComparison.Ordinal))
                    directory = args[++i];
                continue;
            }
            if (current.StartsWith(DirectorySwitch + "=", StringComparison.OrdinalIgnoreCase))
            {
                // For "--dir=C:\x", slicing past the six characters of "--dir=" gives "C:\x"; an
                // empty remainder later becomes null.
                directory = current[(DirectorySwitch.Length + 1)..];
                continue;
            }

            if (string.Equals(current, MarkerSwitch, StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Count && !(args[i + 1] ?? string.Empty).StartsWith("--", StringComparison.Ordinal))
                    marker = args[++i];
                continue;
            }
            if (current.StartsWith(MarkerSwitch + "=", StringComparison.OrdinalIgnoreCase))
            {
                marker = current[(MarkerSwitch.Length + 1)..];
            }
        }

        if (!sawSwitch) return false;

        // Whitespace is trimmed before quotes, so " "C:\a b" " becomes C:\a b.
        directory = directory?.Trim().Trim('"');
        marker = marker?.Trim().Trim('"');
        options = new NoticeLaunchOptions(
            string.IsNullOrWhiteSpace(directory) ? null : directory,
            string.IsNullOrWhiteSpace(marker) ? null : marker);
        return true;
    }
}
