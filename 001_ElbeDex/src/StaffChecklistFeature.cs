/*
 * Keeps a staff task checklist in a JSON file. The file holds recurring task templates plus one
 * completion record per task, work date and staff member, and the code builds a per-day view from
 * them. Every public call in StaffChecklistStore takes the same lock, reads the file, and passes
 * it through NormalizeDocument before use. The Unsafe helpers assume that lock is already held.
 * SetCompletion is the only path that changes a single record: it loads, finds the template,
 * creates or updates one completion, saves, and returns the refreshed day view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Root of the saved file: Items are the task templates, and Completions holds at most one record
/// per item, work date and staff name once normalized.
/// </summary>
public sealed class StaffChecklistDocument
{
    public List<StaffChecklistTemplateSnapshot> Items { get; set; } = new();
    public List<StaffChecklistCompletionSnapshot> Completions { get; set; } = new();
    /// <summary>
    /// Round-trip "O" UTC timestamp; NormalizeDocument fills it with the current time when blank,
    /// and SetCompletion overwrites it on every change.
    /// </summary>
    public string UpdatedAtUtc { get; set; } = string.Empty;
}

/// <summary>
/// Recurring task definition; ItemId is the key that completion records point at, compared
/// case-insensitively.
/// </summary>
public sealed class StaffChecklistTemplateSnapshot
{
    public string ItemId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// After normalization this is usually "HH:mm", but text that does not parse as a time is kept
    /// verbatim and sorts after all parsed times.
    /// </summary>
    public string ScheduledTime { get; set; } = string.Empty;
    public string Priority { get; set; } = "일반";
    /// <summary>
    /// Matches the integer value of System.DayOfWeek (Sunday is 0, Saturday is 6); -1, or anything
    /// outside 0 to 6 after normalization, means the task appears every day.
    /// </summary>
    public int DayOfWeek { get; set; } = -1;
    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }
}

/// <summary>
/// One staff member's state for one task on one day; unchecking keeps the record but blanks its
/// time, completer and memo.
/// </summary>
public sealed class StaffChecklistCompletionSnapshot
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Stored as "yyyy-MM-dd" in the invariant culture, so plain string comparison and ordering
    /// match date order.
    /// </summary>
    public string WorkDate { get; set; } = string.Empty;
    public string StaffName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string CompletedAtUtc { get; set; } = string.Empty;
    public string CompletedByStaffName { get; set; } = string.Empty;
    public string Memo { get; set; } = string.Empty;
}

/// <summary>
/// Input to SetCompletion; Title is only used to find the template when ItemId matches none, and
/// CompletedByStaffName also selects whose record is changed.
/// </summary>
public sealed class StaffChecklistCompletionUpdateRequest
{
    public string ItemId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string WorkDate { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string CompletedByStaffName { get; set; } = string.Empty;
    public string Memo { get; set; } = string.Empty;
}

/// <summary>
/// Read-only view of one day for one staff member; the counts cover only templates enabled for that
/// weekday.
/// </summary>
public sealed class StaffChecklistDaySnapshot
{
    public string WorkDate { get; set; } = string.Empty;
    public string StaffName { get; set; } = string.Empty;
    public string DayLabel { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public int CompletedCount { get; set; }
    public List<StaffChecklistDayItemSnapshot> Items { get; set; } = new();
}

public sealed class StaffChecklistDayItemSnapshot
{
    public string ItemId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ScheduledTime { get; set; } = string.Empty;
    public string Priority { get; set; } = "일반";
    public bool IsCompleted { get; set; }
    public string CompletedAtUtc { get; set; } = string.Empty;
    public string CompletedByStaffName { get; set; } = string.Empty;
    public string Memo { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>
/// All state lives in the file; the static lock serializes callers within this process only.
/// </summary>
public static class StaffChecklistStore
{
    private static readonly object Sync = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the file's keys
    /// are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static string ChecklistPath => Path.Combine(StoragePaths.BaseDirectory, "staff-checklist.json");

    public static StaffChecklistDocument LoadDocument()
    {
        lock (Sync)
        {
            return LoadDocumentUnsafe();
        }
    }

    /// <summary>
    /// Saving always seeds the default templates when the given document ends up with no titled
    /// items.
    /// </summary>
    public static StaffChecklistDocument SaveDocument(StaffChecklistDocument document)
    {
        lock (Sync)
        {
            var normalized = NormalizeDocument(document);
            SaveDocumentUnsafe(normalized);
            return normalized;
        }
    }

    public static StaffChecklistDaySnapshot LoadToday()
    {
        return LoadDay(DateTime.Today);
    }

    public static StaffChecklistDaySnapshot LoadToday(string staffName)
    {
        return LoadDay(DateTime.Today, staffName);
    }

    /// <summary>
    /// An empty staffName matches no completion, since normalization drops records without a staff
    /// name, so such a view shows every item as not completed.
    /// </summary>
    public static StaffChecklistDaySnapshot LoadDay(DateTime date, string staffName = "")
    {
        lock (Sync)
        {
            return BuildDaySnapshot(LoadDocumentUnsafe(), date.Date, staffName);
        }
    }

    public static StaffChecklistDaySnapshot SetCompletion(StaffChecklistCompletionUpdateRequest request)
    {
        lock (Sync)
        {
            var document = LoadDocumentUnsafe();
            // A missing or malformed date silently falls back to today rather than failing.
            var workDate = ParseWorkDate(request.WorkDate) ?? DateTime.Today;
            var itemId = (request.ItemId ?? string.Empty).Trim();
            var staffName = (request.CompletedByStaffName ?? string.Empty).Trim();
            // Ids are matched ignoring case, so "ABC" and "abc" refer to the same template.
            var template = document.Items.FirstOrDefault(item => string.Equals(item.ItemId, itemId, StringComparison.OrdinalIgnoreCase));

            if (template == null && !string.IsNullOrWhiteSpace(request.Title))
            {
                var title = request.Title.Trim();
                // Title lookup uses the current culture ignoring case, and on a hit the template's
                // own id replaces the requested one so the record links to the real template.
                template = document.Items.FirstOrDefault(item => string.Equals(item.Title, title, StringComparison.CurrentCultureIgnoreCase));
                itemId = template?.ItemId ?? itemId;
            }

            // Nothing is saved in this case; the caller just receives the current day view, which
            // for a blank staff name shows nothing completed.
            if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(staffName) || template == null)
            {
                return BuildDaySnapshot(document, workDate, staffName);
            }

            var workDateText = FormatWorkDate(workDate);
            // The same id, date and staff triple that NormalizeDocument deduplicates on, so at
            // most one record is found.
            var completion = document.Completions.FirstOrDefault(item =>
                string.Equals(item.ItemId, itemId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.WorkDate, workDateText, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.StaffName, staffName, StringComparison.OrdinalIgnoreCase));
            if (completion == null)
            {
                completion = new StaffChecklistCompletionSnapshot
                {
                    ItemId = itemId,
                    WorkDate = workDateText,
                    StaffName = staffName
                };
                document.Completions.Add(completion);
            }

            completion.IsCompleted = request.IsCompleted;
            // The completer is always the requesting staff member, the same name the record is
            // keyed on.
            completion.CompletedByStaffName = request.IsCompleted ? staffName : string.Empty;
            completion.CompletedAtUtc = request.IsCompleted ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) : string.Empty;
            completion.Memo = request.IsCompleted ? NormalizeMemo(request.Memo) : string.Empty;
            document.UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // Seeding is turned off because a template was just found, so the item list is not
            // empty; the call also reorders and trims the same document object that the snapshot
            // below reads.
            SaveDocumentUnsafe(NormalizeDocument(document, seedDefaults: false));
            return BuildDaySnapshot(document, workDate, staffName);
        }
    }

    public static string FormatWorkDate(DateTime date)
    {
        return date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only two recognized labels survive; null, blank or any other text becomes the default
    /// priority.
    /// </summary>
    public static string NormalizePriority(string priority)
    {
        return ((priority ?? string.Empty).Trim()) switch
        {
            "중요" => "중요",
            "주의" => "주의",
            _ => "일반"
        };
    }

    private static StaffChecklistDocument LoadDocumentUnsafe()
    {
        try
        {
            if (File.Exists(ChecklistPath))
            {
                var document = JsonSerializer.Deserialize<StaffChecklistDocument>(File.ReadAllText(ChecklistPath), JsonOptions);
                if (document != null)
                {
                    return NormalizeDocument(document);
                }
            }
        }
        catch (JsonException)
        {
            // 직원 체크리스트 파일이 깨져 있으면 기본 체크리스트로 복구한다.
        }

        // A missing, empty or corrupt file yields the default checklist. The file itself is
        // left as it is until the next save.
        return NormalizeDocument(new StaffChecklistDocument());
    }

    /// <summary>
    /// Writing goes through SettingsFileStore; the directory is created first so the first save
    /// works on a fresh install.
    /// </summary>
    private static void SaveDocumentUnsafe(StaffChecklistDocument document)
    {
        Directory.CreateDirectory(StoragePaths.BaseDirectory);
        var json = JsonSerializer.Serialize(document, JsonOptions);
        SettingsFileStore.WriteAllText(ChecklistPath, json);
    }

    private static StaffChecklistDocument NormalizeDocument(StaffChecklistDocument document, bool seedDefaults = true)
    {
        document ??= new StaffChecklistDocument();
        document.Items ??= new List<StaffChecklistTemplateSnapshot>();
        document.Completions ??= new List<StaffChecklistCompletionSnapshot>();

        // Templates with a blank id get a new random id here, so until the document is saved such
        // a template gets a different id on each load. Duplicate ids keep the first entry, and
        // items without a title are dropped. Order is every-day items first, then Sunday to
        // Saturday, then by time, SortOrder and title.
        var normalizedTemplates = document.Items
            .Where(item => item != null)
            .Select(NormalizeTemplate)
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .GroupBy(item => item.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.DayOfWeek < 0 ? -1 : item.DayOfWeek)
            .ThenBy(item => TryParseScheduledTime(item.ScheduledTime) ?? TimeSpan.MaxValue)
            .ThenBy(item => item.SortOrder)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Defaults are added only when nothing usable remains, never merged into an existing list.
        if (normalizedTemplates.Count == 0 && seedDefaults)
        {
            normalizedTemplates = CreateDefaultTemplates();
        }

        document.Items = normalizedTemplates;
        // Records missing an id, date or staff name are dropped, duplicates keep the first, and
        // the newest dates come first. Only 5000 survive, so the oldest days are discarded once
        // the cap is reached, for example 5001 records lose the one with the earliest date.
        document.Completions = document.Completions
            .Where(item => item != null)
            .Select(NormalizeCompletion)
            .Where(item => !string.IsNullOrWhiteSpace(item.ItemId)
                && !string.IsNullOrWhiteSpace(item.WorkDate)
                && !string.IsNullOrWhiteSpace(item.StaffName))
            .GroupBy(item => $"{item.ItemId}|{item.WorkDate}|{item.StaffName}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => item.WorkDate, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ItemId, StringComparer.OrdinalIgnoreCase)
            .Take(5000)
            .ToList();

        if (string.IsNullOrWhiteSpace(document.UpdatedAtUtc))
        {
            document.UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }

        return document;
    }

    private static StaffChecklistTemplateSnapshot NormalizeTemplate(StaffChecklistTemplateSnapshot item)
    {
        // Trimming happens before the blank check, so "  " is treated as missing and replaced.
        var itemId = (item.ItemId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(itemId))
        {
            itemId = Guid.NewGuid().ToString("N");
        }

        return new StaffChecklistTemplateSnapshot
        {
            ItemId = itemId,
            Title = (item.Title ?? string.Empty).Trim(),
            ScheduledTime = NormalizeScheduledTime(item.ScheduledTime),
            Priority = NormalizePriority(item.Priority),
            DayOfWeek = item.DayOfWeek is >= 0 and <= 6 ? item.DayOfWeek : -1,
            SortOrder = item.SortOrder,
            IsEnabled = item.IsEnabled
        };
    }

    private static StaffChecklistCompletionSnapshot NormalizeCompletion(StaffChecklistCompletionSnapshot item)
    {
        // An unreadable stored date is rewritten as today's date, which can merge the record with
        // today's records during deduplication.
        var workDate = ParseWorkDate(item.WorkDate) ?? DateTime.Today;
        var isCompleted = item.IsCompleted;
        return new StaffChecklistCompletionSnapshot
        {
            ItemId = (item.ItemId ?? string.Empty).Trim(),
            WorkDate = FormatWorkDate(workDate),
            StaffName = (item.StaffName ?? item.CompletedByStaffName ?? string.Empty).Trim(),
            IsCompleted = isCompleted,
            CompletedAtUtc = isCompleted ? (item.CompletedAtUtc ?? string.Empty).Trim() : string.Empty,
            CompletedByStaffName = isCompleted ? (item.CompletedByStaffName ?? string.Empty).Trim() : string.Empty,
            Memo = isCompleted ? NormalizeMemo(item.Memo) : string.Empty
        };
    }

    /// <summary>
    /// Completions are matched on exact date and staff name ignoring case; templates whose id has
    /// no record appear as not completed.
    /// </summary>
    private static StaffChecklistDaySnapshot BuildDaySnapshot(StaffChecklistDocument document, DateTime date, string staffName)
    {
        var dayOfWeek = (int)date.DayOfWeek;
        var workDate = FormatWorkDate(date);
        var normalizedStaffName = (staffName ?? string.Empty).Trim();
        var completions = document.Completions
            .Where(item => string.Equals(item.WorkDate, workDate, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.StaffName, normalizedStaffName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var items = document.Items
            .Where(item => item.IsEnabled && (item.DayOfWeek < 0 || item.DayOfWeek == dayOfWeek))
            .OrderBy(item => TryParseScheduledTime(item.ScheduledTime) ?? TimeSpan.MaxValue)
            .ThenBy(item => item.SortOrder)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(item =>
            {
                completions.TryGetValue(item.ItemId, out var completion);
                return new StaffChecklistDayItemSnapshot
                {
                    ItemId = item.ItemId,
                    Title = item.Title,
                    ScheduledTime = item.ScheduledTime,
                    Priority = item.Priority,
                    IsCompleted = completion?.IsCompleted ?? false,
                    CompletedAtUtc = completion?.CompletedAtUtc ?? string.Empty,
                    CompletedByStaffName = completion?.CompletedByStaffName ?? string.Empty,
                    Memo = completion?.Memo ?? string.Empty,
                    SortOrder = item.SortOrder
                };
            })
            .ToList();

        return new StaffChecklistDaySnapshot
        {
            WorkDate = workDate,
            StaffName = normalizedStaffName,
            DayLabel = date.ToString("dddd", CultureInfo.CurrentCulture),
            TotalCount = items.Count,
            CompletedCount = items.Count(item => item.IsCompleted),
            Items = items
        };
    }

    /// <summary>
    /// Six fixed templates with stable ids, so seeding on every load that finds no usable templates
    /// produces identical ids and existing completions keep matching. The parallel arrays are read
    /// by the same index and must stay the same length.
    /// </summary>
    private static List<StaffChecklistTemplateSnapshot> CreateDefaultTemplates()
    {
        var defaults = new[]
        {
            "오픈 전 자리 정리",
            "냉장고 음료 재고 확인",
            "화장실 소모품 점검",
            "장비대여 반납 확인",
            "카운터 주변 청소",
            "마감 전 쓰레기 분리수거"
        };
        var times = new[] { "10:30", "11:00", "11:30", "12:00", "14:00", "22:00" };
        var priorities = new[] { "중요", "일반", "중요", "일반", "주의", "일반" };
        var itemIds = new[]
        {
            "default-open-seat-cleanup",
            "default-fridge-stock-check",
            "default-restroom-supplies-check",
            "default-equipment-return-check",
            "default-counter-area-cleanup",
            "default-closing-trash-sort"
        };

        return defaults.Select((title, index) => new StaffChecklistTemplateSnapshot
        {
            ItemId = itemIds[index],
            Title = title,
            ScheduledTime = times[index],
            Priority = priorities[index],
            DayOfWeek = -1,
            SortOrder = index,
            IsEnabled = true
        }).ToList();
    }

    private static DateTime? ParseWorkDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only the exact "yyyy-MM-dd" form is accepted; "2024-1-5" or a time suffix returns null.
        return DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date
            : null;
    }

    private static string NormalizeScheduledTime(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // A bare hour number is read as hours rather than days.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var hour) && hour < 24)
        {
            return $"{hour:00}:00";
        }

        if (!TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out var parsed)
            && !TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out parsed))
        {
            // Unparseable text is stored as typed rather than rejected.
            return text;
        }

        // Values of 24 hours or more keep their original text so they still parse. For example,
        // "9:5" becomes "09:05", and "1.02:00" (a day plus two hours) stays "1.02:00".
        return parsed.TotalHours >= 24 ? text : $"{parsed.Hours:00}:{parsed.Minutes:00}";
    }

    private static string NormalizeMemo(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // The memo is cut to its first 500 UTF-16 characters, so a 600-character memo loses its
        // last 100.
        return text.Length <= 500 ? text : text[..500];
    }

    /// <summary>
    /// Shared sort key for templates; null makes callers sort the item after every real time, using
    /// TimeSpan.MaxValue.
    /// </summary>
    private static TimeSpan? TryParseScheduledTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return TimeSpan.TryParse(value.Trim(), CultureInfo.CurrentCulture, out var parsed)
            || TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out parsed)
            ? parsed
            : null;
    }
}
