/*
 * Cleans clip records before they are stored or returned: each field is normalized, clips without
 * a clip id or order id are dropped, duplicates by clip id collapse to the most recently captured
 * copy, and the result is sorted by newest capture first, then by order id. Timestamps are parsed
 * as round-trip values and rewritten as UTC ISO 8601 strings, and any unparseable timestamp
 * becomes an empty string that sorts as the oldest possible time.
 */
using System.Globalization;

namespace ElbeDex;

public static class CctvClipDefaults
{
    private const int MaxIdLength = 120;
    private const int MaxTextLength = 240;
    private const int MaxPathLength = 500;

    public static CctvClipCatalogSnapshot NormalizeCatalog(CctvClipCatalogSnapshot? catalog)
    {
        IEnumerable<CctvClipSnapshot> normalizedClips = (catalog?.Clips ?? Array.Empty<CctvClipSnapshot>())
            .Select(NormalizeClip)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.ClipId) && !string.IsNullOrWhiteSpace(clip.OrderId));

        // Clip ids are compared case-insensitively, and the sort within a group is stable, so
        // among equal capture times the earliest entry in the input wins.
        IEnumerable<CctvClipSnapshot> deduplicated = normalizedClips
            .GroupBy(clip => clip.ClipId, StringComparer.OrdinalIgnoreCase)
            .Select(
                group => group
                    .OrderByDescending(clip => ParseTimestampOrMinValue(clip.CapturedAtUtc))
                    .First())
            .OrderByDescending(clip => ParseTimestampOrMinValue(clip.CapturedAtUtc))
            .ThenBy(clip => clip.OrderId, StringComparer.OrdinalIgnoreCase);

        return new CctvClipCatalogSnapshot(deduplicated.ToList());
    }

    public static CctvClipSnapshot NormalizeClip(CctvClipSnapshot clip)
    {
        string normalizedOrderId = InputSecurity.NormalizeIdentifier(clip.OrderId, MaxIdLength, string.Empty);
        // The fallback id is built from the already normalized order id and the raw start time,
        // and it is computed on every call even when the supplied ClipId is used.
        string normalizedClipId = InputSecurity.NormalizeIdentifier(
            clip.ClipId,
            MaxIdLength,
            CreateClipId(normalizedOrderId, clip.StartedAtUtc));
        string normalizedStatus = InputSecurity.NormalizeIdentifier(clip.Status, 40, "ready").ToLowerInvariant();
        // Any status outside the four known values is rewritten to ready.
        normalizedStatus = normalizedStatus switch
        {
            "ready" or "failed" or "missing" or "pending" => normalizedStatus,
            _ => "ready",
        };

        return clip with
        {
            ClipId = normalizedClipId,
            OrderId = normalizedOrderId,
            SeatLabel = InputSecurity.NormalizePlainText(clip.SeatLabel, MaxTextLength),
            DeviceKey = InputSecurity.NormalizeIdentifier(clip.DeviceKey, 40, string.Empty),
            DeviceName = InputSecurity.NormalizePlainText(clip.DeviceName, MaxTextLength),
            DeviceAddress = InputSecurity.NormalizePlainText(clip.DeviceAddress, MaxTextLength),
            CameraNumber = Math.Max(0, clip.CameraNumber),
            ChannelNumber = Math.Max(0, clip.ChannelNumber),
            StartedAtUtc = NormalizeTimestamp(clip.StartedAtUtc),
            EndedAtUtc = NormalizeTimestamp(clip.EndedAtUtc),
            CapturedAtUtc = NormalizeTimestamp(clip.CapturedAtUtc),
            FileName = NormalizeRelativeFileName(clip.FileName),
            FileSizeBytes = Math.Max(0L, clip.FileSizeBytes),
            Status = normalizedStatus,
            ErrorMessage = InputSecurity.NormalizePlainText(clip.ErrorMessage, MaxTextLength),
        };
    }

    private static string CreateClipId(string orderId, string timestamp)
    {
        // A parseable start time becomes its UTC value as fourteen digits from year through
        // second, giving cctv-orderId-digits, or cctv-digits when there is no order id. An
        // unparseable start time gets a random GUID instead, so that id changes on every
        // normalization.
        string fingerprint = DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utcValue)
            ? utcValue.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            : Guid.NewGuid().ToString("N");

        return string.IsNullOrWhiteSpace(orderId)
            ? $"cctv-{fingerprint}"
            : $"cctv-{orderId}-{fingerprint}";
    }

    private static string NormalizeTimestamp(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utcValue)
            ? utcValue.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Unparseable or empty timestamps become DateTime.MinValue, so they sort after every real time
    /// in descending order.
    /// </summary>
    private static DateTime ParseTimestampOrMinValue(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utcValue)
            ? utcValue.ToUniversalTime()
            : DateTime.MinValue;
    }

    /// <summary>
    /// Both slash styles become the platform separator, and rooted paths are reduced to empty, so
    /// only relative names survive for later resolution under the clip directory.
    /// </summary>
    private static string NormalizeRelativeFileName(string fileName)
    {
        string normalized = InputSecurity.NormalizePlainText(fileName, MaxPathLength)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        return Path.IsPathRooted(normalized) ? string.Empty : normalized;
    }
}
