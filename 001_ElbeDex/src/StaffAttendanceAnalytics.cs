/*
 * Immutable records for staff attendance data: single clock-in and clock-out entries nest inside
 * per-day summaries, which nest inside per-staff summaries that add totals, schedule-comparison
 * counts and pay estimates.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed record StaffAttendanceEntry(
    string RecordId,
    string StaffName,
    string WorkDate,
    string ClockInTime,
    string ClockOutTime,
    string ClockOutDate,
    string StartedAtUtc,
    string EndedAtUtc,
    bool IsWorking,
    bool IsAutomatic,
    int WorkedMinutes,
    string Memo);

public sealed record MobileOwnerAttendanceDay(
    string LocalDate,
    int ClockInCount,
    int ClockOutCount,
    bool IsWorking,
    int WorkedMinutes,
    IReadOnlyList<StaffAttendanceEntry> Records)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they keep false, empty
    /// or zero unless an object initializer sets them.
    /// </summary>
    public bool IsScheduled { get; init; }
    public string ScheduledStartTime { get; init; } = "";
    public string ScheduledEndTime { get; init; } = "";
    public string Status { get; init; } = "";
    public int LateMinutes { get; init; }
    public int EarlyLeaveMinutes { get; init; }
}

public sealed record MobileOwnerStaffAttendance(
    string StaffName,
    bool IsWorking,
    int WorkedDays,
    int WorkedMinutes,
    IReadOnlyList<MobileOwnerAttendanceDay> Days)
{
    public decimal HourlyWage { get; init; }
    /// <summary>
    /// HourlyWage defaults to zero, so this separate flag is what tells an unset wage apart from a
    /// zero one.
    /// </summary>
    public bool HasHourlyWage { get; init; }
    public string WageBasis { get; init; } = "시급 미설정";
    public long EstimatedPay { get; init; }
    public int AbsentDays { get; init; }
    public int LateDays { get; init; }
    public int EarlyLeaveDays { get; init; }
    public int ScheduledDays { get; init; }
}
