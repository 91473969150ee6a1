/*
 * Keeps one version snapshot per app and machine for each store, from the reports registers send
 * at check-in. TryNormalizeEntry cleans each entry and builds its case-insensitive app/machine
 * key, and TryParseUtc reads its timestamp. NormalizeStored rebuilds a stored list, and Merge
 * folds a new report into a stored list. Both keep the newest entry per key and hand the survivors
 * to Finish, which caps the list, sorts it and returns null when it is empty. Fingerprint gives an
 * order-independent string of the content, leaving out timestamps.
 */
using System.Globalization;

namespace ElbeDex;

/// <summary>Running versions of the store's apps as each Store register reports them at its daily check-in.</summary>
public sealed record CentralStoreAppVersionSnapshot(string AppId, string MachineName, string Version, string LastSeenAtUtc, string DeviceName = "");

/// <summary>A check-in carries at most 12 snapshots per app; each store keeps up to 24 across all apps, 7 days.</summary>
public sealed record CentralStoreAppVersionReport(string ReportedAtUtc, IReadOnlyList<CentralStoreAppVersionSnapshot> Apps);

/// <summary>
/// Rules for the per-app version snapshots a Store register reports daily.
/// </summary>
public static class CentralStoreAppVersions
{
    public static readonly IReadOnlyList<string> AppIds = ["server", "counter", "kiosk"];

    public const int MaxReportedPerApp = 12;
    public const int MaxStoredPerStore = 24;
    // Snapshots older than this are dropped at each check-in.
    public static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(7);
    public const int MaxMachineNameLength = 64;
    public const int MaxDeviceNameLength = 40;
    public const int MaxVersionLength = 32;

    /// <summary>
    /// Matches a known id ignoring case and returns its canonical spelling, so " Counter " becomes
    /// "counter"; unknown or null input gives an empty string, which callers treat as rejection.
    /// </summary>
    public static string NormalizeAppId(string? appId)
    {
        var value = (appId ?? string.Empty).Trim();
        foreach (var known in AppIds)
        {
            if (string.Equals(known, value, StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }
        }

        return string.Empty;
    }

    // A version tag: optional V/v before a digit, then a letter or digit, then letters/digits/ . - _ +
    public static string NormalizeVersion(string? version)
    {
        var value = (version ?? string.Empty).Trim();
        // The V is dropped only when a digit follows, so "v1.2" becomes "1.2" while "v" and "vx"
        // are kept unchanged.
        if (value.Length > 1 && (value[0] is 'V' or 'v') && char.IsAsciiDigit(value[1]))
        {
            value = value[1..];
        }

        if (value.Length == 0 || value.Length > MaxVersionLength || !char.IsAsciiLetterOrDigit(value[0]))
        {
            return string.Empty;
        }

        foreach (var character in value)
        {
            if (!(char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_' or '+'))
            {
                return string.Empty;
            }
        }

        return value;
    }

    public static string NormalizeMachineName(string? machineName)
    {
        return InputSecurity.NormalizePlainText(machineName, MaxMachineNameLength, false).Trim();
    }

    public static string NormalizeDeviceName(string? deviceName)
    {
        return InputSecurity.NormalizePlainText(deviceName, MaxDeviceNameLength, false).Trim();
    }

    /// <summary>
    /// Lines are sorted ordinally, so report order does not change the result, and machine names
    /// are upper-cased. Two lists that differ only in LastSeenAtUtc or in machine-name casing give
    /// the same fingerprint.
    /// </summary>
    public static string Fingerprint(IEnumerable<CentralStoreAppVersionSnapshot> entries)
    {
        return string.Join('\n', (entries ?? Array.Empty<CentralStoreAppVersionSnapshot>())
            .Select(entry => string.Join('|', entry.AppId, entry.MachineName.ToUpperInvariant(), entry.Version, entry.DeviceName))
            .Order(StringComparer.Ordinal));
    }

    // Newest per app/machine pair, capped to MaxStoredPerStore; results in app order, machine order within an app.
    public static IReadOnlyList<CentralStoreAppVersionSnapshot>? NormalizeStored(IEnumerable<CentralStoreAppVersionSnapshot>? entries)
    {
        if (entries is null)
        {
            return null;
        }

        var latest = new Dictionary<string, (CentralStoreAppVersionSnapshot Normalized, DateTime At)>(StringComparer.Ordinal);
        // At most 96 raw entries are read before any filtering. Entries whose timestamp does not
        // parse are dropped here.
        foreach (var entry in entries.Take(96))
        {
            if (TryNormalizeEntry(entry, out var normalized, out var key) && TryParseUtc(normalized.LastSeenAtUtc, out var seenAt))
            {
                // On equal timestamps the entry seen first is kept.
                if (!latest.TryGetValue(key, out var current) || seenAt > current.At)
                {
                    latest[key] = (normalized with { LastSeenAtUtc = FormatTimestamp(seenAt) }, seenAt);
                }
            }
        }

        return Finish(latest.Values);
    }

    public static IReadOnlyList<CentralStoreAppVersionSnapshot>? Merge(
        IReadOnlyList<CentralStoreAppVersionSnapshot>? stored,
        CentralStoreAppVersionReport report,
        DateTime nowUtc)
    {
        // An unreadable report time returns the stored list exactly as given, without normalizing
        // or pruning it.
        if (!TryParseUtc(report.ReportedAtUtc, out var reportedAt))
        {
            return stored;
        }

        // Shifts the register's clock onto the server clock. If the register reports at 10:00 and
        // nowUtc is 10:05, the offset is +5 minutes.
        var offset = nowUtc.Ticks - reportedAt.Ticks;
        var merged = new Dictionary<string, (CentralStoreAppVersionSnapshot Normalized, DateTime At)>(StringComparer.Ordinal);
        foreach (var entry in stored ?? [])
        {
            if (TryNormalizeEntry(entry, out var normalized, out var key))
            {
                // A stored timestamp that cannot be parsed becomes MinValue. The cutoff filter
                // then drops it unless the report replaces it.
                merged[key] = (normalized, TryParseUtc(normalized.LastSeenAtUtc, out var seenAt) ? seenAt : DateTime.MinValue);
            }
        }

        var perApp = new Dictionary<string, int>(StringComparer.Ordinal);
        // The raw cap of 12 × 3 × 2 = 72 entries applies before invalid entries are skipped.
        foreach (var entry in (report.Apps ?? [])
                     .Take(MaxReportedPerApp * AppIds.Count * 2))
        {
            if (!TryNormalizeEntry(entry, out var normalized, out var key)
                || !TryParseUtc(normalized.LastSeenAtUtc, out var seenAt))
            {
                continue;
            }

            // Every accepted entry counts toward its app's cap of 12, including repeats of the
            // same machine.
            var count = perApp.TryGetValue(normalized.AppId, out var known) ? known : 0;
            if (count >= MaxReportedPerApp)
            {
                continue;
            }

            perApp[normalized.AppId] = count + 1;
            // Never ahead of the report time, so an appliance with a drifting clock cannot pin a snapshot forever.
            var safeTicks = Math.Min(Math.Min(seenAt.Ticks, reportedAt.Ticks) + offset, nowUtc.Ticks);
            // A large negative offset can push ticks below zero, and constructing a DateTime from
            // that would throw.
            if (safeTicks < DateTime.MinValue.Ticks)
            {
                continue;
            }

            var safeAt = new DateTime(safeTicks, DateTimeKind.Utc);
            // On equal times the report's entry replaces the stored one.
            if (!merged.TryGetValue(key, out var current) || current.At <= safeAt)
            {
                merged[key] = (normalized with { LastSeenAtUtc = FormatTimestamp(safeAt) }, safeAt);
            }
        }

        // The boundary is inclusive, so an entry exactly seven days old survives.
        var cutoff = nowUtc - RetentionWindow;
        return Finish(merged.Values.Where(item => item.At >= cutoff));
    }

    private static bool TryNormalizeEntry(CentralStoreAppVersionSnapshot? entry, out CentralStoreAppVersionSnapshot normalized, out string key)
    {
        normalized = null!;
        key = string.Empty;
        if (entry is null)
        {
            return false;
        }

        var appId = NormalizeAppId(entry.AppId);
        var machineName = NormalizeMachineName(entry.MachineName);
        if (appId.Length == 0 || machineName.Length == 0)
        {
            return false;
        }

        var deviceName = NormalizeDeviceName(entry.DeviceName);
        // The version is normalized but may come out empty without rejecting the entry. The
        // timestamp is only trimmed here, and callers parse it.
        normalized = new CentralStoreAppVersionSnapshot(
            appId,
            machineName,
            NormalizeVersion(entry.Version),
            (entry.LastSeenAtUtc ?? string.Empty).Trim(),
            string.Equals(deviceName, machineName, StringComparison.OrdinalIgnoreCase) ? string.Empty : deviceName);
        // Upper-casing makes "till1" and "TILL1" one key.
        key = appId + "|" + machineName.ToUpperInvariant();
        return true;
    }

    private static IReadOnlyList<CentralStoreAppVersionSnapshot>? Finish(IEnumerable<(CentralStoreAppVersionSnapshot Normalized, DateTime At)> items)
    {
        // The 24 newest are chosen first, then re-sorted by app and machine.
        var result = items
            .OrderByDescending(item => item.At)
            .Take(MaxStoredPerStore)
            .Select(item => item.Normalized)
            .OrderBy(entry => AppOrder(entry.AppId))
            .ThenBy(entry => entry.MachineName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty result is reported as null rather than as an empty list.
        return result.Count == 0 ? null : result;
    }

    private static int AppOrder(string appId)
    {
        for (var index = 0; index < AppIds.Count; index++)
        {
            if (string.Equals(AppIds[index], appId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        // Ids outside AppIds sort after all known apps.
        return AppIds.Count;
    }

    private static bool TryParseUtc(string? value, out DateTime utc)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            // RoundtripKind keeps a trailing Z or offset. Text without either comes back
            // Unspecified and is taken as UTC as written, while offset or local values are
            // converted.
            utc = parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
            return true;
        }

        utc = DateTime.MinValue;
        return false;
    }

    private static string FormatTimestamp(DateTime utc)
    {
        // MinValue, the failed-parse value, formats to an empty string. Other values use the
        // round-trip "O" format.
        return utc == DateTime.MinValue ? string.Empty : utc.ToString("O", CultureInfo.InvariantCulture);
    }
}
