/*
 * Encodes one sale day and its time window as a pipe-joined "day|HH:mm|HH:mm" string and reads it
 * back. Missing or unparseable times are filled from caller fallbacks and then from fixed
 * defaults. IsAvailableNow uses these readers to test a moment against a list of entries, matching
 * on the Korean weekday name from GetKoreanDayName.
 */
namespace ElbeDex;

public static class ProductSaleSchedule
{
    private const char Separator = '|';

    private readonly record struct DaySchedule(string DayName, string SaleStartTime, string SaleEndTime);

    /// <summary>
    /// A blank day yields an empty string instead of an entry. Times are normalized to HH:mm, with
    /// 00:00 and 23:00 for missing values, so "월", "9:05", null gives "월|09:05|23:00".
    /// </summary>
    public static string CreateDaySchedule(string? dayName, string? saleStartTime, string? saleEndTime)
    {
        var normalizedDayName = NormalizeDayName(dayName);
        if (string.IsNullOrWhiteSpace(normalizedDayName)) return string.Empty;
        return string.Join(Separator, normalizedDayName, NormalizeTime(saleStartTime, "00:00"), NormalizeTime(saleEndTime, "23:00"));
    }

    public static string GetDayName(string? daySchedule)
    {
        return Parse(daySchedule).DayName;
    }

    public static string GetSaleStartTime(string? daySchedule, string? fallback)
    {
        // A stored time wins. If it is absent or unparseable, the caller's fallback is used, and
        // if that also fails, 00:00.
        return NormalizeTime(Parse(daySchedule).SaleStartTime, NormalizeTime(fallback, "00:00"));
    }

    public static string GetSaleEndTime(string? daySchedule, string? fallback)
    {
        return NormalizeTime(Parse(daySchedule).SaleEndTime, NormalizeTime(fallback, "23:00"));
    }

    public static string ToDisplayText(string? daySchedule, string? fallbackStartTime, string? fallbackEndTime)
    {
        var dayName = GetDayName(daySchedule);
        if (string.IsNullOrWhiteSpace(dayName)) return string.Empty;
        return $"{dayName} {GetSaleStartTime(daySchedule, fallbackStartTime)}~{GetSaleEndTime(daySchedule, fallbackEndTime)}";
    }

    public static bool IsAvailableNow(IReadOnlyList<string>? saleDays, string? fallbackStartTime, string? fallbackEndTime, DateTime now)
    {
        // No configured days means no restriction. Otherwise an entry counts only when its day
        // text equals today's Korean weekday name, and the first such entry whose window contains
        // now returns true.
        if (saleDays is null || saleDays.Count == 0) return true;

        var todayName = GetKoreanDayName(now.DayOfWeek);
        var currentTime = now.TimeOfDay;
        foreach (var day in saleDays)
        {
            if (!string.Equals(GetDayName(day), todayName, StringComparison.OrdinalIgnoreCase)) continue;
            if (IsTimeInRange(currentTime, GetSaleStartTime(day, fallbackStartTime), GetSaleEndTime(day, fallbackEndTime))) return true;
        }

        return false;
    }

    public static string GetKoreanDayName(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => "월",
            DayOfWeek.Tuesday => "화",
            DayOfWeek.Wednesday => "수",
            DayOfWeek.Thursday => "목",
            DayOfWeek.Friday => "금",
            DayOfWeek.Saturday => "토",
            _ => "일"
        };
    }

    private static string NormalizeDayName(string? dayName)
    {
        return (dayName ?? string.Empty).Trim();
    }

    private static string NormalizeTime(string? value, string fallback)
    {
        // Hours come from TotalHours modulo 24, so a value with a day part such as "1.02:30"
        // becomes "02:30". Seconds are dropped.
        return TimeSpan.TryParse((value ?? string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture, out var time)
            ? $"{(int)time.TotalHours % 24:00}:{time.Minutes:00}"
            : fallback;
    }

    private static bool IsTimeInRange(TimeSpan currentTime, string? saleStartTime, string? saleEndTime)
    {
        var start = ParseTime(saleStartTime, TimeSpan.Zero);
        var end = ParseTime(saleEndTime, new TimeSpan(23, 59, 0));
        // Both ends are inclusive and compared with seconds, so an end of 23:00 rejects 23:00:30.
        // When start is after end, the window wraps past midnight: 22:00 to 02:00 accepts both
        // 23:30 and 01:00.
        return start <= end
            ? currentTime >= start && currentTime <= end
            : currentTime >= start || currentTime <= end;
    }

    private static TimeSpan ParseTime(string? value, TimeSpan fallback)
    {
        return TimeSpan.TryParse((value ?? string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture, out var time)
            ? time
            : fallback;
    }

    private static DaySchedule Parse(string? daySchedule)
    {
        var text = (daySchedule ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text)) return new DaySchedule(string.Empty, string.Empty, string.Empty);
        // Missing parts become empty, so a bare "토" is a Saturday entry whose times come from the
        // fallbacks.
        var parts = text.Split(Separator, StringSplitOptions.TrimEntries);
        return new DaySchedule(parts.Length > 0 ? parts[0] : text, parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty);
    }
}
