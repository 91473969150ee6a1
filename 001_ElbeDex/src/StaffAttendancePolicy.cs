/*
 * Turns cash-vault shift snapshots and manually typed attendance rows from a staff-settings JSON
 * document into a month of per-staff, per-day attendance with schedule status and an estimated
 * pay. FromShifts keeps the latest snapshot of each staff shift and makes automatic entries,
 * Manual normalizes typed rows, and Merge joins both for one staff name while dropping manual rows
 * that repeat an automatic one. Month drives the whole path: it buckets merged rows by work date,
 * applies that weekday's schedule through WithSchedule, then picks a wage and multiplies it by
 * worked hours. Durations come from TryInterval, which uses stored UTC instants for automatic
 * entries and rebuilds local instants in the given zone for manual ones.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public static class StaffAttendancePolicy
{
    /// <summary>
    /// Formatting and parsing with the invariant culture keep keys such as "yyyy-MM-dd" and "HH:mm"
    /// stable, so the ordinal string comparisons elsewhere in this class stay valid on any machine
    /// culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Groups snapshots by ShiftId without regard to case and keeps the last of each group, so a
    /// later snapshot in input order replaces earlier ones. Snapshots that are not of kind "shift",
    /// whose operator is not "staff", that have a blank name or id, or whose start does not parse
    /// are skipped. Results are sorted by the round-trip UTC start text, which orders them in time
    /// because every start carries a zero offset.
    /// </summary>
    public static IReadOnlyList<StaffAttendanceEntry> FromShifts(IEnumerable<CashVaultShiftSnapshot> shifts, TimeZoneInfo zone)
    {
        var records = new List<StaffAttendanceEntry>();
        foreach (var shift in shifts.GroupBy(s => s.ShiftId, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())) {
            if (!string.Equals(shift.SnapshotKind, "shift", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(shift.OperatorKind, "staff", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(shift.StaffName)
                || string.IsNullOrWhiteSpace(shift.ShiftId)
                || !TryUtc(shift.StartedAtUtc, out var started)) continue;
            // A blank end marks an open shift. An end that is present but unparseable or earlier
            // than the start leaves ended null while open stays false, and that combination
            // selects the first memo text below.
            var open = string.IsNullOrWhiteSpace(shift.EndedAtUtc);
            DateTimeOffset? ended = !open && TryUtc(shift.EndedAtUtc, out var closed) && closed >= started ? closed : null;
            var localStart = TimeZoneInfo.ConvertTime(started, zone);
            var localEnd = ended is null ? (DateTimeOffset?)null : TimeZoneInfo.ConvertTime(ended.Value, zone);
            records.Add(new StaffAttendanceEntry(
                shift.ShiftId,
                shift.StaffName!.Trim(),
                localStart.ToString("yyyy-MM-dd", Invariant),
                localStart.ToString("HH:mm", Invariant),
                localEnd?.ToString("HH:mm", Invariant) ?? "",
                localEnd?.ToString("yyyy-MM-dd", Invariant) ?? "",
                started.ToString("O", Invariant),
                ended?.ToString("O", Invariant) ?? "",
                open,
                true,
                ended is null ? 0 : (int)Math.Min(int.MaxValue, (ended.Value - started).TotalMinutes),
                !open && ended is null ? "종료 시각 확인 필요" : "출근·퇴근 시제 자동 기록"));
        }

        return records.OrderBy(r => r.StartedAtUtc, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Clock texts are kept only when they parse as a time of day in [00:00, 24:00). A parseable
    /// work date is rewritten as yyyy-MM-dd, and with a clock-out its ClockOutDate becomes the same
    /// day, or the next one when clock-out precedes clock-in: work date D, in 22:00 and out 06:00
    /// gives D+1. An unparseable work date is kept as typed with an empty ClockOutDate, so
    /// TryInterval fails and WorkedMinutes is 0.
    /// </summary>
    public static StaffAttendanceEntry Manual(string id, string staffName, string workDate, string clockIn, string clockOut, string memo, TimeZoneInfo zone)
    {
        var overnight = "";
        var hasClockIn = TryClock(clockIn, out var start);
        var hasClockOut = TryClock(clockOut, out var end);
        if (DateTime.TryParse(workDate, Invariant, DateTimeStyles.None, out var date)) {
            workDate = date.ToString("yyyy-MM-dd", Invariant);
            if (hasClockOut) overnight = date.Date.AddDays(hasClockIn && end < start ? 1 : 0).ToString("yyyy-MM-dd", Invariant);
        }
        // The "hh\:mm" format writes two-digit hours, so "9:05" becomes "09:05". That matches the
        // HH:mm text of automatic entries, which Merge compares as plain strings.
        clockIn = hasClockIn ? start.ToString("hh\\:mm", Invariant) : "";
        clockOut = hasClockOut ? end.ToString("hh\\:mm", Invariant) : "";
        var entry = new StaffAttendanceEntry(id, staffName, workDate, clockIn, clockOut, overnight, "", "", false, false, 0, memo);
        return entry with { WorkedMinutes = (int)Duration(entry, zone).TotalMinutes };
    }

    /// <summary>
    /// Automatic entries are filtered to the staff name here, but the manual list is used as given,
    /// so callers must pass only that staff's rows. A manual row survives only if it has a clock
    /// time and differs from every automatic entry in work date, clock-in, clock-out or clock-out
    /// date. An empty clock-in sorts before any time on the same date.
    /// </summary>
    public static IReadOnlyList<StaffAttendanceEntry> Merge(
        string staffName,
        IEnumerable<StaffAttendanceEntry> manual,
        IEnumerable<StaffAttendanceEntry> automatic)
    {
        var actual = automatic.Where(r => string.Equals(r.StaffName, staffName, StringComparison.OrdinalIgnoreCase)).ToList();
        return actual.Concat(manual.Where(m => (m.ClockInTime.Length > 0 || m.ClockOutTime.Length > 0)
            && !actual.Any(a => a.WorkDate == m.WorkDate && a.ClockInTime == m.ClockInTime && a.ClockOutTime == m.ClockOutTime && a.ClockOutDate == m.ClockOutDate)))
            .OrderBy(r => r.WorkDate, StringComparer.Ordinal)
            .ThenBy(r => r.ClockInTime, StringComparer.Ordinal)
            .ToList();
    }

    public static TimeSpan Duration(StaffAttendanceEntry record, TimeZoneInfo zone)
    {
        return TryInterval(record, zone, out var start, out var end) ? end - start : TimeSpan.Zero;
    }

    /// <summary>
    /// Clips the interval to the local day from midnight to the next midnight in the zone. A manual
    /// 22:00 to 06:00 entry gives 2 hours on its work date and 6 hours on the following date.
    /// </summary>
    public static TimeSpan DurationOnDate(StaffAttendanceEntry record, DateTime date, TimeZoneInfo zone)
    {
        if (!TryInterval(record, zone, out var start, out var end)) return TimeSpan.Zero;
        var dayStart = LocalInstant(date.Date, zone);
        var dayEnd = LocalInstant(date.Date.AddDays(1), zone);
        var resolvedStart = start > dayStart ? start : dayStart;
        var resolvedEnd = end < dayEnd ? end : dayEnd;
        return resolvedEnd > resolvedStart ? resolvedEnd - resolvedStart : TimeSpan.Zero;
    }

    /// <summary>
    /// True when either stored date text equals the date, or when the interval overlaps that local
    /// day.
    /// </summary>
    public static bool TouchesDate(StaffAttendanceEntry record, DateTime date, TimeZoneInfo zone)
    {
        var key = date.ToString("yyyy-MM-dd", Invariant);
        return record.WorkDate == key || record.ClockOutDate == key || DurationOnDate(record, date, zone) > TimeSpan.Zero;
    }

    /// <summary>
    /// Profiles and manual rows are keyed by staffName without regard to case, so a later member
    /// with the same name replaces the earlier one. Manual ids restart at manual-0 for each member.
    /// </summary>
    public static MobileOwnerAttendanceSnapshot Month(string staffSettingsJson, IEnumerable<CashVaultShiftSnapshot> shifts, DateTime month, TimeZoneInfo zone, DateTime nowUtc)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        var days = DateTime.DaysInMonth(first.Year, first.Month);
        var automatic = FromShifts(shifts, zone);
        var manualByStaff = new Dictionary<string, List<StaffAttendanceEntry>>(StringComparer.OrdinalIgnoreCase);
        var profiles = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(staffSettingsJson)) {
            var root = StaffSettingsProtocol.Parse(staffSettingsJson);
            // The parsed root must hold a "staffMembers" array, and each member object needs a
            // string "staffName"; array items that are not objects are skipped.
            var staff = (JsonArray)root["staffMembers"]!;
            foreach (var profile in staff.OfType<JsonObject>()) {
                var name = profile["staffName"]!.GetValue<string>();
                profiles[name] = profile;
                var rows = new List<StaffAttendanceEntry>();
                if (profile["attendanceRecords"] is JsonArray manual) {
                    var manualNumber = 0;
                    foreach (var row in manual.OfType<JsonObject>()) {
                        rows.Add(Manual($"manual-{manualNumber++}", name,
                            Text(row, "workDateInput"), Text(row, "clockInTimeInput"), Text(row, "clockOutTimeInput"), Text(row, "memo"), zone));
                    }
                }
                manualByStaff[name] = rows;
            }
        }

        // The staff list is the union of settings names and automatic entry names, deduplicated
        // and sorted without regard to case, so someone who only has shifts still appears, with no
        // schedule and no wage.
        var namesInOrder = manualByStaff.Keys
            .Concat(automatic.Select(r => r.StaffName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var staffSnapshots = new List<MobileOwnerStaffAttendance>();

        foreach (var staffName in namesInOrder) {
            var rows = Merge(staffName, manualByStaff.GetValueOrDefault(staffName) ?? new List<StaffAttendanceEntry>(), automatic);
            profiles.TryGetValue(staffName, out var profile);
            var schedules = profile?["workSchedules"] as JsonArray;
            // nowUtc is treated as UTC whatever its Kind, and its local time decides which past
            // scheduled days count as absences.
            var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
            var dayValues = new List<MobileOwnerAttendanceDay>();
            for (var offset = 0; offset < days; offset++) {
                var date = first.AddDays(offset);
                var key = date.ToString("yyyy-MM-dd", Invariant);
                // Rows are bucketed only by WorkDate, so an overnight entry adds its whole
                // duration to the day it started.
                var dayRows = rows.Where(r => r.WorkDate == key).ToList();
                // The first schedule whose label's first character maps to this weekday applies;
                // with none, the day is unscheduled.
                var schedule = schedules?.OfType<JsonObject>().FirstOrDefault(s => DayOfWeekFromLabel(Text(s, "dayLabel")) == date.DayOfWeek);
                var day = new MobileOwnerAttendanceDay(
                    key,
                    dayRows.Count(r => r.ClockInTime.Length > 0),
                    dayRows.Count(r => r.ClockOutTime.Length > 0),
                    dayRows.Any(r => r.IsWorking),
                    (int)Math.Min(int.MaxValue, dayRows.Sum(r => Duration(r, zone).TotalMinutes)),
                    dayRows);
                dayValues.Add(WithSchedule(day, date, schedule, zone, localNow));
            }
            var absentDays = dayValues.Count(d => d.Status == "결근");
            var hourlyWageAvailable = TryWage(profile, "hourlyWageInput", out decimal baseWage);
            var holidayIncludedAvailable = TryWage(profile, "holidayIncludedHourlyWageInput", out decimal holidayIncludedWage);
            var holidayInclusiveEnabled = profile?["isHolidayInclusiveWage"]?.GetValue<bool>() == true;
            // The holiday-inclusive wage is used only when the flag is on and that wage is valid,
            // and then only with zero absences, the "keep" policy, or no valid base wage. For
            // example, with the flag on, both wages valid, one absence and another policy, the
            // base wage and its shortfall label are chosen.
            var useIncludedWage = holidayInclusiveEnabled && holidayIncludedAvailable
                && (absentDays == 0 || Text(profile, "perfectAttendanceBrokenWagePolicy") == "keep" || !hourlyWageAvailable);
            var resolvedWage = useIncludedWage ? holidayIncludedWage : baseWage;
            // Pay is wage times decimal hours, rounded half away from zero and capped at
            // long.MaxValue: a wage of 10,000 for 7.5 hours gives 75,000. With neither wage valid,
            // resolvedWage is 0, so pay is 0.
            var workedHours = (decimal)dayValues.Sum(d => d.Records.Sum(r => Duration(r, zone).TotalHours));
            staffSnapshots.Add(new MobileOwnerStaffAttendance(
                staffName,
                rows.Any(r => r.IsWorking),
                dayValues.Count(d => d.ClockInCount > 0),
                (int)Math.Min(int.MaxValue, dayValues.Sum(d => d.Records.Sum(r => Duration(r, zone).TotalMinutes))),
                dayValues)
            {
                HourlyWage = resolvedWage,
                HasHourlyWage = useIncludedWage || hourlyWageAvailable,
                WageBasis = useIncludedWage ? absentDays > 0 ? "주휴포함시급 (개근 미달 유지)" : "주휴포함시급"
                    : hourlyWageAvailable ? absentDays > 0 && holidayInclusiveEnabled && holidayIncludedAvailable ? "기본시급 (개근 미달)" : "기본시급"
                    : "시급 미설정",
                EstimatedPay = (long)Math.Min((decimal)long.MaxValue, Math.Round(resolvedWage * workedHours, 0, MidpointRounding.AwayFromZero)),
                AbsentDays = absentDays,
                LateDays = dayValues.Count(d => d.LateMinutes > 0),
                EarlyLeaveDays = dayValues.Count(d => d.EarlyLeaveMinutes > 0),
                ScheduledDays = dayValues.Count(d => d.IsScheduled)
            });
        }

        return new MobileOwnerAttendanceSnapshot(
            first.ToString("yyyy-MM", Invariant),
            nowUtc.ToString("O", Invariant),
            staffSnapshots);
    }

    /// <summary>
    /// Without a schedule, status only reflects working or clocked in. With one, a missing or
    /// invalid window gets its own label; with no clock-in, the day becomes an absence once local
    /// now reaches the scheduled end, needs a check after the start, and is still planned before
    /// the start.
    /// </summary>
    private static MobileOwnerAttendanceDay WithSchedule(MobileOwnerAttendanceDay day, DateTime date, JsonNode? schedule, TimeZoneInfo zone, DateTime localNow)
    {
        var scheduledStart = Text(schedule, "clockInTimeInput");
        var scheduledEnd = Text(schedule, "clockOutTimeInput");
        TimeSpan startClock = default, endClock = default;
        var hasWindow = TryClock(scheduledStart, out startClock) && TryClock(scheduledEnd, out endClock);
        var status = day.IsWorking ? "근무 중" : day.ClockInCount > 0 ? "출근" : "";
        int late = 0;
        int early = 0;
        if (schedule is not null) {
            var start = date.Date.Add(startClock);
            var end = date.Date.Add(endClock).AddDays(endClock < startClock ? 1 : 0);
            status = !hasWindow ? "근무표 시각 확인 필요" : day.ClockInCount == 0 ? localNow >= end ? "결근" : localNow > start ? "출근 확인 필요" : "근무 예정" : status;
            if (hasWindow && day.ClockInCount > 0) {
                // Lateness uses the earliest arrival, taking the UTC start for automatic rows and
                // the local clock-in on this date for manual ones. Minutes round up, so arriving
                // at 09:00:30 against a 09:00 start counts as 1.
                var scheduledStartInstant = LocalInstant(date.Date.Add(startClock), zone);
                var scheduledEndInstant = LocalInstant(date.Date.AddDays(endClock < startClock ? 1 : 0).Add(endClock), zone);
                var arrivals = day.Records.Where(r => TryClock(r.ClockInTime, out _))
                    .Select(r => TryUtc(r.StartedAtUtc, out var instant) ? instant : LocalInstant(date.Date.Add(TimeSpan.Parse(r.ClockInTime, Invariant)), zone))
                    .ToList();
                late = Math.Max(0, (int)Math.Ceiling((arrivals.Min() - scheduledStartInstant).TotalMinutes));
                // Early leave is counted only when nobody is still working, from the latest
                // computable end. A scheduled 18:00 end and a 17:40 departure give 20. Any
                // lateness or early leave replaces the status with the joined labels.
                var departures = day.Records.Select(r => TryInterval(r, zone, out _, out var instant) ? instant : (DateTimeOffset?)null).Where(i => i is not null).Cast<DateTimeOffset>().ToList();
                if (!day.IsWorking && departures.Count > 0) early = Math.Max(0, (int)Math.Ceiling((scheduledEndInstant - departures.Max()).TotalMinutes));
                if (late > 0 || early > 0) status = string.Join(" · ", new[]{ late > 0 ? "지각" : "", early > 0 ? "조퇴" : "", day.IsWorking ? "근무 중" : "" }.Where(s => s.Length > 0));
            }
        }
        return day with { IsScheduled = schedule is not null, ScheduledStartTime = scheduledStart, ScheduledEndTime = scheduledEnd,
            Status = status, LateMinutes = late, EarlyLeaveMinutes = early };
    }

    /// <summary>
    /// Only the first character of the label is read; an empty or unknown label yields null, which
    /// matches no weekday.
    /// </summary>
    private static DayOfWeek? DayOfWeekFromLabel(string label)
    {
        return label.FirstOrDefault() switch {
            '월' => DayOfWeek.Monday,
            '화' => DayOfWeek.Tuesday,
            '수' => DayOfWeek.Wednesday,
            '목' => DayOfWeek.Thursday,
            '금' => DayOfWeek.Friday,
            '토' => DayOfWeek.Saturday,
            '일' => DayOfWeek.Sunday,
            _ => null
        };
    }

    /// <summary>
    /// Number style with the invariant culture accepts group separators such as "12,500". Values
    /// outside 0 to 1,000,000 or that fail to parse give 0 and false.
    /// </summary>
    private static bool TryWage(JsonNode? profile, string key, out decimal wage)
    {
        if (decimal.TryParse(Text(profile, key), NumberStyles.Number, Invariant, out wage) && wage >= 0 && wage <= 1_000_000) return true;
        wage = default;
        return false;
    }

    /// <summary>
    /// Returns an empty string when the node or key is missing; a present value must be a JSON
    /// string.
    /// </summary>
    private static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";
    /// <summary>
    /// Text without an offset is read as UTC, and every parsed result is shifted to a zero offset.
    /// </summary>
    private static bool TryUtc(string text, out DateTimeOffset value) => DateTimeOffset.TryParse(text, Invariant, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
    private static bool TryClock(string text, out TimeSpan value) => TimeSpan.TryParse(text, Invariant, out value) && value >= TimeSpan.Zero && value < TimeSpan.FromDays(1);
    /// <summary>
    /// Treats the date as wall-clock time in the zone and uses the zone's offset at that moment.
    /// </summary>
    private static DateTimeOffset LocalInstant(DateTime date, TimeZoneInfo zone) => new(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), zone.GetUtcOffset(date));

    /// <summary>
    /// Automatic entries need both stored instants, with the end not before the start, so open
    /// shifts have no interval. Manual entries use their ClockOutDate when it parses; otherwise
    /// they roll to the next day when clock-out precedes clock-in.
    /// </summary>
    private static bool TryInterval(StaffAttendanceEntry record, TimeZoneInfo zone, out DateTimeOffset start, out DateTimeOffset end)
    {
        start = end = default;
        if (record.IsAutomatic) return TryUtc(record.StartedAtUtc, out start) && TryUtc(record.EndedAtUtc, out end) && end >= start;
        if (!DateTime.TryParse(record.WorkDate, Invariant, DateTimeStyles.None, out var work) || !TryClock(record.ClockInTime, out var clockIn) || !TryClock(record.ClockOutTime, out var clockOut)) return false;
        var leaveDate = DateTime.TryParse(record.ClockOutDate, Invariant, DateTimeStyles.None, out var parsedLeave) ? parsedLeave : work.Date.AddDays(clockOut < clockIn ? 1 : 0);
        start = LocalInstant(work.Date.Add(clockIn), zone);
        end = LocalInstant(leaveDate.Date.Add(clockOut), zone);
        return end >= start;
    }
}
