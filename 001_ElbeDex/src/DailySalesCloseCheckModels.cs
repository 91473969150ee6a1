/*
 * Stores each day's fixed end-of-day sales check items in one shared document keyed by local date
 * strings. Apply toggles one item for a date. It removes a day once it has no entries and keeps
 * each list in the fixed item order. Normalize rebuilds a loaded document and drops dates outside
 * the retention window, unknown or duplicate items, and malformed timestamps. GetDay returns a
 * normalized copy without touching stored data.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>영업마감 확인 항목은 서버 관제에서 등록하는 임의 항목이 아니라 고정된 식별자만 허용한다.</summary>
public static class DailySalesCloseCheckItems
{
    public const string Refund = "refund";
    public const string Cash = "cash";
    public const string AccountTransfer = "account-transfer";
    public const string PaidGame = "paid-game";

    public static IReadOnlyList<string> All { get; } = [Refund, Cash, AccountTransfer, PaidGame];

    /// <summary>
    /// Null or surrounding whitespace is tolerated; the match is ordinal, so casing must be exact.
    /// </summary>
    public static bool IsKnown(string? itemId) => All.Contains((itemId ?? string.Empty).Trim(), StringComparer.Ordinal);
}

public sealed class DailySalesCloseCheckEntry
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Holds a round-trip UTC timestamp after normalization, or empty when the stored value could
    /// not be parsed.
    /// </summary>
    public string CheckedAtUtc { get; set; } = string.Empty;
    public string CheckedBy { get; set; } = string.Empty;
}

public sealed class DailySalesCloseCheckDay
{
    public string Date { get; set; } = string.Empty;
    public List<DailySalesCloseCheckEntry> Items { get; set; } = [];
}

public sealed class DailySalesCloseCheckUpdate
{
    public bool Checked { get; set; }
    public string Date { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string CheckedBy { get; set; } = string.Empty;
}

/// <summary>
/// 업장 단위로 공유되는 영업마감 확인 상태.
/// 일별 키에는 Server의 지역 날짜(yyyy-MM-dd)를 사용하며 UTC 시각으로 별도 위치에 보관한다.
/// </summary>
public sealed class DailySalesCloseCheckDocument
{
    public const int RetentionDays = 400;
    public const int MaxCheckedByLength = 40;

    /// <summary>
    /// Keys are yyyy-MM-dd strings compared ordinally; each list holds at most one entry per known
    /// item.
    /// </summary>
    public Dictionary<string, List<DailySalesCloseCheckEntry>> Days { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Trims first and then requires the exact pattern, so a key padded with spaces parses while
    /// other layouts fail.
    /// </summary>
    public static bool TryParseDateKey(string? value, out DateTime date)
        => DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static string FormatDateKey(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// For a local today T, the accepted dates run from T − 400 days through T + 1 day, both
    /// inclusive.
    /// </summary>
    public static bool IsAcceptableDate(DateTime date, DateTime localToday)
    {
        var candidate = date.Date;
        var minimum = localToday.Date.AddDays(-RetentionDays);
        var maximum = localToday.Date.AddDays(1);
        return candidate >= minimum && candidate <= maximum;
    }

    /// <summary>
    /// Builds a fresh document, so the input is never changed. Keys are re-formatted, which means
    /// two raw keys for the same date end up in one slot, and the one enumerated later wins. Days
    /// left with no valid entries are dropped.
    /// </summary>
    public static DailySalesCloseCheckDocument Normalize(DailySalesCloseCheckDocument? document, DateTime localToday)
    {
        var normalized = new DailySalesCloseCheckDocument();
        foreach (var day in document?.Days ?? [])
        {
            if (!TryParseDateKey(day.Key, out var date) || !IsAcceptableDate(date, localToday))
            {
                continue;
            }

            var entries = NormalizeEntries(day.Value);
            if (entries.Count > 0)
            {
                normalized.Days[FormatDateKey(date)] = entries;
            }
        }

        return normalized;
    }

    public DailySalesCloseCheckDay GetDay(DateTime date)
    {
        var key = FormatDateKey(date);
        return new DailySalesCloseCheckDay
        {
            Date = key,
            Items = Days.TryGetValue(key, out var entries) ? NormalizeEntries(entries) : [],
        };
    }

    /// <summary>
    /// Apply does not check the retention window; Normalize drops out-of-range days on a later
    /// load.
    /// </summary>
    public void Apply(DateTime date, string itemId, bool isChecked, string checkedBy, DateTime nowUtc)
    {
        var key = FormatDateKey(date);
        var normalizedItemId = (itemId ?? string.Empty).Trim();
        if (!DailySalesCloseCheckItems.IsKnown(normalizedItemId))
        {
            throw new ArgumentException("Unknown close check item.", nameof(itemId));
        }

        // Re-normalizing here also cleans up invalid stored entries for this day on every write.
        var entries = Days.TryGetValue(key, out var current) ? NormalizeEntries(current) : [];
        var index = entries.FindIndex(entry => string.Equals(entry.ItemId, normalizedItemId, StringComparison.Ordinal));
        // Checking an item that is already checked keeps its original time and checker; unchecking
        // an absent item is a no-op.
        if (isChecked && index < 0)
        {
            entries.Add(new DailySalesCloseCheckEntry
            {
                ItemId = normalizedItemId,
                CheckedAtUtc = nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                CheckedBy = NormalizeCheckedBy(checkedBy),
            });
        }
        else if (!isChecked && index >= 0)
        {
            entries.RemoveAt(index);
        }

        // Empty days are removed instead of being stored as empty lists.
        if (entries.Count == 0)
        {
            Days.Remove(key);
            return;
        }

        Days[key] = OrderEntries(entries);
    }

    public static string NormalizeCheckedBy(string? value)
    {
        // Strips control characters, trims, then truncates to 40 characters.
        var sanitized = new string((value ?? string.Empty).Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        return sanitized.Length <= MaxCheckedByLength ? sanitized : sanitized[..MaxCheckedByLength];
    }

    private static List<DailySalesCloseCheckEntry> NormalizeEntries(IEnumerable<DailySalesCloseCheckEntry> entries)
    {
        var byItem = new Dictionary<string, DailySalesCloseCheckEntry>(StringComparer.Ordinal);
        foreach (var entry in entries ?? [])
        {
            var itemId = (entry?.ItemId ?? string.Empty).Trim();
            // The first valid entry for each item is kept and later duplicates are ignored.
            if (entry is null || !DailySalesCloseCheckItems.IsKnown(itemId) || byItem.ContainsKey(itemId))
            {
                continue;
            }

            byItem[itemId] = new DailySalesCloseCheckEntry
            {
                ItemId = itemId,
                CheckedAtUtc = DateTime.TryParse(entry.CheckedAtUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var checkedAt)
                    ? checkedAt.ToString("O", CultureInfo.InvariantCulture)
                    : string.Empty,
                CheckedBy = NormalizeCheckedBy(entry.CheckedBy),
            };
        }

        return OrderEntries(byItem.Values);
    }

    private static List<DailySalesCloseCheckEntry> OrderEntries(IEnumerable<DailySalesCloseCheckEntry> entries)
        => entries.OrderBy(entry => DailySalesCloseCheckItems.All.ToList().IndexOf(entry.ItemId)).ToList();
}
