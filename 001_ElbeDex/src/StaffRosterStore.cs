/*
 * Reads staff profiles from staff-settings.json under the storage base directory and derives what
 * the POS hall panel shows for each on-shift worker. Profiles become a map keyed by trimmed staff
 * name, compared case-insensitively, where each entry is a normalized copy and the first of any
 * duplicate names wins. Unreadable or invalid settings give an empty map instead of an exception.
 * GetTodayWorkTimeText combines a shift's start time with the closest matching schedule to build
 * the work-time label. The profile-path helpers turn stored image paths into absolute paths under
 * the base directory.
 */
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// POS에서 표시하는 현재 근무자 목록 스냅샷.
/// </summary>
public sealed class ActiveStaffListSnapshot
{
    public List<ActiveStaffSnapshot> StaffMembers { get; set; } = new();
}

/// <summary>
/// POS에서 표시하는 현재 근무자 항목.
/// </summary>
public sealed class ActiveStaffSnapshot
{
    public string ShiftId { get; set; } = string.Empty;

    public string StaffName { get; set; } = string.Empty;

    public string StartedAtUtc { get; set; } = string.Empty;

    public string WorkTimeText { get; set; } = string.Empty;

    public string ProfileImageUrl { get; set; } = string.Empty;
}

/// <summary>
/// REGI 직원 근무표에서 받아오는 직원 소스 스냅샷.
/// </summary>
public sealed class StaffRosterMemberSnapshot
{
    public string StaffName { get; set; } = string.Empty;

    public string ProfileImagePath { get; set; } = string.Empty;

    /// <summary>
    /// REGI의 "외국인, 한국인" 선택값. 홀 화면은 이 값 자체를 인원 구성 데이터로 읽는다.
    /// </summary>
    public string Nationality { get; set; } = string.Empty;

    /// <summary>
    /// REGI의 직원별 시간표. 오늘 요일/근무 시작 시각과 매칭하여 근무시간을 표시한다.
    /// </summary>
    public List<StaffRosterWorkScheduleSnapshot> WorkSchedules { get; set; } = new();

    /// <summary>
    /// REGI 상품관리의 카테고리 드롭다운(DB category)과 1:1로 저장하는 배제 목록.
    /// 실제 POS 카탈로그 product.category 값과 매칭한다.
    /// </summary>
    public List<string> ExcludedProductCategories { get; set; } = new();

    /// <summary>
    /// 판매 후보에서 제외할 상품 ID 목록. 카탈로그 productId와 매칭한다.
    /// </summary>
    public List<string> ExcludedProductIds { get; set; } = new();
}

/// <summary>
/// 근무자별 하루 시간표.
/// </summary>
public sealed class StaffRosterWorkScheduleSnapshot
{
    /// <summary>
    /// 저장 당시 REGI의 요일 라벨. 오늘 요일("월" 또는 "월요일")과 비교한다.
    /// </summary>
    public string DayLabel { get; set; } = string.Empty;

    /// <summary>
    /// 시간표 시작 시간. HH:mm 또는 오전/오후 h:mm 형식.
    /// </summary>
    public string ClockInTimeInput { get; set; } = string.Empty;

    /// <summary>
    /// 시간표 종료 시간. HH:mm 또는 오전/오후 h:mm 형식.
    /// </summary>
    public string ClockOutTimeInput { get; set; } = string.Empty;
}

/// <summary>
/// 직원 설정 파일의 직원 프로필(프로필 사진, 국적, 시간표, 판매 제외 설정)을
/// 직원 이름 기준으로 읽는 저장소.
/// </summary>
public static partial class StaffRosterStore
{
    /// <summary>
    /// Web defaults match camelCase JSON keys such as staffMembers to these properties
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Root shape of the settings JSON: one object holding the staff member array.
    /// </summary>
    private sealed class StaffRosterDocument
    {
        public List<StaffRosterMemberSnapshot> StaffMembers { get; set; } = new();
    }

    /// <summary>
    /// Computed on each access from the current base directory.
    /// </summary>
    private static string StaffSettingsPath => Path.Combine(StoragePaths.BaseDirectory, "staff-settings.json");

    /// <summary>
    /// 직원 프로필 이미지 저장 폴더.
    /// </summary>
    public static string ProfileImagesDirectory =>
    Path.Combine(StoragePaths.BaseDirectory, "staff-profile-images");

    /// <summary>
    /// Same pipeline as LoadProfilesByName, but over a JSON string already in hand. Blank input or
    /// any exception gives an empty case-insensitive map.
    /// </summary>
    public static IReadOnlyDictionary<string, StaffRosterMemberSnapshot> ParseProfilesByName(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var document = JsonSerializer.Deserialize<StaffRosterDocument>(json, JsonOptions);
            // Entries with blank names are dropped before normalizing. Grouping then merges names
            // that differ only in case or surrounding spaces, keeping the first entry in file
            // order. Example: "Kim " and "kim" collapse to one key "Kim" holding the first
            // profile.
            return (document?.StaffMembers ?? new List<StaffRosterMemberSnapshot>())
                .Where(staff => !string.IsNullOrWhiteSpace(staff.StaffName))
                .Select(NormalizeStaff)
            .GroupBy(staff => staff.StaffName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Malformed JSON or a shape mismatch ends here rather than reaching the caller.
            return new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads the settings file on every call; nothing is cached.
    /// </summary>
    public static IReadOnlyDictionary<string, StaffRosterMemberSnapshot> LoadProfilesByName()
    {
        try
        {
            // Any exception from reading or parsing falls through to the empty map in the catch
            // below.
            var content = SettingsFileStore.TryReadAllText(StaffSettingsPath);
            if (string.IsNullOrWhiteSpace(content))
            {
                return new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase);
            }

            var document = JsonSerializer.Deserialize<StaffRosterDocument>(content, JsonOptions);
            return (document?.StaffMembers ?? new List<StaffRosterMemberSnapshot>())
                .Where(staff => !string.IsNullOrWhiteSpace(staff.StaffName))
                .Select(NormalizeStaff)
                .GroupBy(staff => staff.StaffName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// POS 홀 현재 근무자 패널용 근무시간 문자열 계산.
    /// 직원 시간표의 오늘 요일 → 일반 시간표 → 근무 시작 시각(근무중) 순으로 결정한다.
    /// 포맷 예: "11:00 ~ 14:30" 또는 "11:00 ~ 근무중".
    /// </summary>
    public static string GetTodayWorkTimeText(
        StaffRosterMemberSnapshot? profile,
        CashVaultShiftSnapshot shift)
    {
        // The label's start is the actual shift start in local time, not the scheduled clock-in.
        var shiftStartLocal = TryParseShiftStartedAtLocal(shift);
        var startClockText = shiftStartLocal?.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

        // Trace: a shift started at 10:58 local, today is Monday, and the schedules are 월
        // 11:00–14:30 and 화 18:00–22:00. Today's 월 row wins, giving "10:58 ~ 14:30". With no
        // usable end time the result is "10:58 ~ 근무중", and with no parsable start either it is
        // just "근무중".
        var bestSchedule = FindBestWorkSchedule(profile, shiftStartLocal?.TimeOfDay);
        var endClockText = NormalizeClockTimeText(bestSchedule?.ClockOutTimeInput);
        if (!string.IsNullOrWhiteSpace(endClockText))
        {
            // The schedule's clock-in is used only when the shift start could not be parsed.
            var resolvedStartClock = string.IsNullOrWhiteSpace(startClockText)
                ? NormalizeClockTimeText(bestSchedule?.ClockInTimeInput)
                : startClockText;
            if (!string.IsNullOrWhiteSpace(resolvedStartClock))
            {
                return $"{resolvedStartClock} ~ {endClockText}";
            }
        }

        if (!string.IsNullOrWhiteSpace(startClockText))
        {
            return $"{startClockText} ~ 근무중";
        }

        return "근무중";
    }

    private static DateTime? TryParseShiftStartedAtLocal(CashVaultShiftSnapshot shift)
    {
        // RoundtripKind honours any offset or Z in the text, and the value is then converted to
        // this machine's local zone. Empty or unparsable text gives null.
        if (DateTimeOffset.TryParse(
            shift.StartedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsed))
        {
            return parsed.ToLocalTime().DateTime;
        }

        return null;
    }

    private static StaffRosterWorkScheduleSnapshot? FindBestWorkSchedule(
        StaffRosterMemberSnapshot? profile,
        TimeSpan? startedTime)
    {
        // Schedules without an end time are discarded first, because only the end time adds
        // anything to the label.
        var schedules = (profile?.WorkSchedules ?? new List<StaffRosterWorkScheduleSnapshot>())
            .Where(schedule => !string.IsNullOrWhiteSpace(schedule.ClockOutTimeInput))
            .ToList();
        if (schedules.Count == 0)
        {
            return null;
        }

        // Today's rows are preferred. If none match today's label, the closest of all rows is
        // used, so another day's hours can appear.
        var picked = PickClosestSchedule(
            schedules.Where(IsTodaySchedule),
            startedTime);
        if (picked is not null)
        {
            return picked;
        }

        return PickClosestSchedule(schedules, startedTime);
    }

    private static StaffRosterWorkScheduleSnapshot? PickClosestSchedule(
        IEnumerable<StaffRosterWorkScheduleSnapshot> schedules,
        TimeSpan? startedTime)
    {
        var candidates = schedules.ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Without a start time, the first schedule in stored order is taken.
        if (!startedTime.HasValue)
        {
            return candidates[0];
        }

        // OrderBy is stable, so ties keep stored order. Rows with an unparsable clock-in score
        // int.MaxValue and lose to any parsable row.
        return candidates
            .OrderBy(schedule => GetClockDistanceMinutes(schedule.ClockInTimeInput, startedTime.Value))
            .First();
    }

    private static int GetClockDistanceMinutes(string clockTimeInput, TimeSpan targetTime)
    {
        if (!TryParseClockTime(clockTimeInput, out var parsed))
        {
            return int.MaxValue;
        }

        // Distance is measured on a 24-hour circle. Example: clock-in 23:30 and start 00:15 give a
        // direct 1395 minutes and a wrapped 1440 − 1395 = 45, so 45 is used.
        var directDelta = Math.Abs((parsed - targetTime).TotalMinutes);
        var wrappedDelta = TimeSpan.FromDays(1).TotalMinutes - directDelta;
        return (int)Math.Min(directDelta, wrappedDelta);
    }

    private static string NormalizeClockTimeText(string? clockTimeInput)
    {
        var trimmed = (clockTimeInput ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        // Text that TimeSpan.TryParse rejects is returned trimmed, as typed, and appears in the
        // label unchanged.
        if (!TryParseClockTime(trimmed, out var parsed))
        {
            return trimmed;
        }

        // Folds whole days into a 0–23 hour and pads both parts. Example: "9:05" gives "09:05",
        // and "1.02:30" (one day plus 2 h 30 min) gives "02:30".
        var hour = ((int)parsed.TotalHours % 24 + 24) % 24;
        return $"{hour:00}:{parsed.Minutes:00}";
    }

    private static bool TryParseClockTime(string? clockTimeInput, out TimeSpan clockTime)
    {
        var trimmed = (clockTimeInput ?? string.Empty).Trim();
        // Current culture is tried first, then invariant culture.
        return TimeSpan.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture, out clockTime)
            || TimeSpan.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out clockTime);
    }

    /// <summary>
    /// 직원 이름으로 프로필 이미지 경로 조회.
    /// </summary>
    public static string? ResolveProfileImagePath(
        string staffName,
        IReadOnlyDictionary<string, StaffRosterMemberSnapshot>? serverProfiles = null)
    {
        // Blank names return before any file read.
        if (string.IsNullOrWhiteSpace(staffName))
        {
            return null;
        }

        // Without a supplied map the settings file is read on each call. The lookup uses the
        // trimmed name and the map's own comparer.
        var profilesByName = serverProfiles ?? LoadProfilesByName();
        if (!profilesByName.TryGetValue(staffName.Trim(), out var profile))
        {
            return null;
        }

        return NormalizeProfilePath(profile.ProfileImagePath);
    }

    /// <summary>
    /// 프로필 이미지 경로를 저장소 기준 폴더의 절대 경로로 정규화한다.
    /// REGI가 저장한 상대 경로, 설치 후 실제 폴더 이동 이후의 이전 절대 경로, file:// 식별자를 모두 처리한다.
    /// </summary>
    public static string? NormalizeProfilePath(string? path)
    {
        return NormalizeProfilePath(path, StoragePaths.BaseDirectory);
    }

    /// <summary>
    /// A relative path is taken from baseDirectory; an absolute path that no longer exists (the
    /// folder moved) is looked up by file name in baseDirectory's staff-profile-images folder.
    /// Blank gives null.
    /// </summary>
    public static string? NormalizeProfilePath(string? path, string baseDirectory)
    {
        var value = (path ?? string.Empty).Trim();
        if (value.Length == 0) return null;
        // A file URI is reduced to its local path before both slash kinds are unified to the
        // platform separator.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile) value = uri.LocalPath;
        value = value.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // Relative paths are placed under baseDirectory without checking that the file exists.
        if (!Path.IsPathRooted(value)) return Path.GetFullPath(Path.Combine(baseDirectory, value));
        var fullPath = Path.GetFullPath(value);
        // An existing absolute path is used as is. Otherwise the same file name is tried under
        // staff-profile-images. If that is also missing, the original full path is returned
        // without a further check.
        if (File.Exists(fullPath)) return fullPath;
        var moved = Path.Combine(baseDirectory, "staff-profile-images", Path.GetFileName(fullPath));
        return File.Exists(moved) ? moved : fullPath;
    }
    /// <summary>
    /// Builds a fresh copy instead of editing the deserialized object: text fields are trimmed,
    /// nationality is upper-cased with invariant rules, and null schedule rows are dropped.
    /// </summary>
    private static StaffRosterMemberSnapshot NormalizeStaff(StaffRosterMemberSnapshot staff)
    {
        return new StaffRosterMemberSnapshot
        {
            StaffName = (staff.StaffName ?? string.Empty).Trim(),
            ProfileImagePath = (staff.ProfileImagePath ?? string.Empty).Trim(),
            Nationality = (staff.Nationality ?? string.Empty).Trim().ToUpperInvariant(),
            WorkSchedules = (staff.WorkSchedules ?? new List<StaffRosterWorkScheduleSnapshot>())
                .Where(schedule => schedule is not null)
                .Select(schedule => new StaffRosterWorkScheduleSnapshot
                {
                    DayLabel = (schedule.DayLabel ?? string.Empty).Trim(),
                    ClockInTimeInput = (schedule.ClockInTimeInput ?? string.Empty).Trim(),
                    ClockOutTimeInput = (schedule.ClockOutTimeInput ?? string.Empty).Trim()
                })
                .ToList(),
            ExcludedProductCategories = NormalizeRestrictionValues(staff.ExcludedProductCategories, 200),
            ExcludedProductIds = NormalizeRestrictionValues(staff.ExcludedProductIds, 2000)
        };
    }

    /// <summary>
    /// Trims values, drops blanks and case-insensitive duplicates, then keeps the first maxCount in
    /// input order. Profiles use caps of 200 categories and 2000 product IDs.
    /// </summary>
    private static List<string> NormalizeRestrictionValues(IEnumerable<string>? values, int maxCount)
    {
        return (values ?? Array.Empty<string>())
            .Select(value => (value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .ToList();
    }
    /// <summary>
    /// Compares the stored label with today's local weekday, written as one Korean day character or
    /// that character plus 요일. Any other label, such as an English day name, never counts as today.
    /// </summary>
    private static bool IsTodaySchedule(StaffRosterWorkScheduleSnapshot schedule)
    {
        var dayLabel = (schedule.DayLabel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(dayLabel))
        {
            return false;
        }

        var todayLabel = DateTime.Today.DayOfWeek switch
        {
            DayOfWeek.Sunday => "일",
            DayOfWeek.Monday => "월",
            DayOfWeek.Tuesday => "화",
            DayOfWeek.Wednesday => "수",
            DayOfWeek.Thursday => "목",
            DayOfWeek.Friday => "금",
            DayOfWeek.Saturday => "토",
            _ => string.Empty
        };
        return string.Equals(dayLabel, todayLabel, StringComparison.OrdinalIgnoreCase)
            || string.Equals(dayLabel, todayLabel + "요일", StringComparison.OrdinalIgnoreCase);
    }
}
