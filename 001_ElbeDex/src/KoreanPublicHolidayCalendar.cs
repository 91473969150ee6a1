/*
 * Answers holiday questions from a fixed table that is built once when the type is first
 * initialized. The table covers only the years from FirstCoveredYear through LastCoveredYear.
 * TryGetHolidayName returns a day's listed name, IsOffDay adds Saturdays and Sundays, and
 * IsCovered lets a caller tell a plain working day from a year the table does not cover. Lookups
 * use only the date part, so any time within a listed day matches.
 */
namespace ElbeDex;

public static class KoreanPublicHolidayCalendar
{
    public const int FirstCoveredYear = 2025;
    public const int LastCoveredYear = 2027;

    public static bool IsCovered(int year) => year >= FirstCoveredYear && year <= LastCoveredYear;

    /// <summary>
    /// On a miss, name is set to the empty string and false is returned, so callers must check the
    /// result instead of testing name for null.
    /// </summary>
    public static bool TryGetHolidayName(DateTime date, out string name)
    {
        if (Holidays.TryGetValue(date.Date, out var holidayName))
        {
            name = holidayName;
            return true;
        }

        name = string.Empty;
        return false;
    }

    /// <summary>
    /// Saturdays and Sundays count as off days whether or not they are listed. Other days count
    /// only when they are in the table, so in years outside the covered range only weekends return
    /// true.
    /// </summary>
    public static bool IsOffDay(DateTime date) =>
        date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || Holidays.ContainsKey(date.Date);

    /// <summary>
    /// Each entry is a single calendar day, so a holiday that spans several days is stored as
    /// several separate entries. The add helper assigns through the indexer, so adding a date twice
    /// keeps the later name and does not throw.
    /// </summary>
    private static Dictionary<DateTime, string> Build()
    {
        var map = new Dictionary<DateTime, string>();
        void add(int year, int month, int day, string name) => map[new DateTime(year, month, day)] = name;

        add(2025, 1, 1, "신정");
        add(2025, 1, 27, "임시공휴일");
        add(2025, 1, 28, "설날 연휴");
        add(2025, 1, 29, "설날");
        add(2025, 1, 30, "설날 연휴");
        add(2025, 3, 1, "삼일절");
        add(2025, 3, 3, "대체공휴일");
        add(2025, 5, 5, "어린이날");
        add(2025, 5, 6, "대체공휴일");
        add(2025, 6, 3, "대통령선거");
        add(2025, 6, 6, "현충일");
        add(2025, 8, 15, "광복절");
        add(2025, 10, 3, "개천절");
        add(2025, 10, 5, "추석 연휴");
        add(2025, 10, 6, "추석");
        add(2025, 10, 7, "추석 연휴");
        add(2025, 10, 8, "대체공휴일");
        add(2025, 10, 9, "한글날");
        add(2025, 12, 25, "성탄절");

        add(2026, 1, 1, "신정");
        add(2026, 2, 16, "설날 연휴");
        add(2026, 2, 17, "설날");
        add(2026, 2, 18, "설날 연휴");
        add(2026, 3, 1, "삼일절");
        add(2026, 3, 2, "대체공휴일");
        add(2026, 5, 5, "어린이날");
        add(2026, 5, 24, "부처님오신날");
        add(2026, 5, 25, "대체공휴일");
        add(2026, 6, 3, "지방선거");
        add(2026, 6, 6, "현충일");
        add(2026, 8, 15, "광복절");
        add(2026, 8, 17, "대체공휴일");
        add(2026, 9, 24, "추석 연휴");
        add(2026, 9, 25, "추석");
        add(2026, 9, 26, "추석 연휴");
        add(2026, 10, 3, "개천절");
        add(2026, 10, 5, "대체공휴일");
        add(2026, 10, 9, "한글날");
        add(2026, 12, 25, "성탄절");

        add(2027, 1, 1, "신정");
        add(2027, 2, 6, "설날 연휴");
        add(2027, 2, 7, "설날");
        add(2027, 2, 8, "설날 연휴");
        add(2027, 2, 9, "대체공휴일");
        add(2027, 3, 1, "삼일절");
        add(2027, 5, 5, "어린이날");
        add(2027, 5, 13, "부처님오신날");
        add(2027, 6, 6, "현충일");
        add(2027, 8, 15, "광복절");
        add(2027, 8, 16, "대체공휴일");
        add(2027, 9, 14, "추석 연휴");
        add(2027, 9, 15, "추석");
        add(2027, 9, 16, "추석 연휴");
        add(2027, 10, 3, "개천절");
        add(2027, 10, 4, "대체공휴일");
        add(2027, 10, 9, "한글날");
        add(2027, 10, 11, "대체공휴일");
        add(2027, 12, 25, "성탄절");
        add(2027, 12, 27, "대체공휴일");

        return map;
    }

    /// <summary>
    /// This field is set once during type initialization and is only read after that.
    /// </summary>
    private static readonly Dictionary<DateTime, string> Holidays = Build();
}
