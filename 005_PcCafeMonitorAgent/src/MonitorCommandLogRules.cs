namespace PcCafeMonitorAgent;

/// <summary>What a command log entry may carry in its detail.</summary>
internal static class MonitorCommandLogRules
{
    private const int MaxEntries = 16;
    private const int MaxKey = 40;
    private const int MaxValue = 200;

    /// <summary>
    /// Keeps at most 16 pairs whose key is 1–40 letters, digits, '.', '_' or '-'; values lose
    /// control characters and are cut to 200 characters.
    /// </summary>
    public static Dictionary<string, string> CleanDetail(params KeyValuePair<string, string>[] pairs)
    {
        var detail = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in pairs)
        {
            if (detail.Count >= MaxEntries) break;
            if (key.Length is 0 or > MaxKey || !key.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')) continue;
            var clean = new string((value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
            detail[key] = clean.Length > MaxValue ? clean[..MaxValue] : clean;
        }
        return detail;
    }
}
