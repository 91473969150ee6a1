/*
 * Holds the rules and records for timed message schedules. Validate checks a whole schedule
 * document, optionally against the macro list. IsDue decides whether one schedule should fire now:
 * only within a ten-minute window after its configured time, on an allowed weekday, and only if it
 * has not already run that day. BroadcastId and HasRunOnOrAfterDate tie each firing to a local
 * calendar day through a yyyyMMdd key. That key lets run records stop a schedule from firing twice
 * on the same day.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record PcMessageScheduleRun(string ScheduleId, string LocalDate, string BroadcastId, string Status, int TargetCount, string Reason, string CompletedAtUtc);
public sealed record PcMessageScheduleRunDocument(List<PcMessageScheduleRun> Items, bool Blocked = false);
public sealed record PcMessageScheduleSaveResult(bool Saved, bool Conflict, PcMessageScheduleDocument Document, string Error = "");

public static class PcMessageScheduleRules
{
    public static bool Validate(PcMessageScheduleDocument document, PcMessageMacroDocument macros, bool checkMacros = true)
    {
        // The document is rejected if the list is null, the revision is negative, or there are
        // more than 20 schedules.
        if (document?.Items is null || document.Revision < 0 || document.Items.Count > 20) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in document.Items)
        {
            // The id must be exactly 32 characters and parse as a GUID in "N" form, meaning hex
            // digits with no hyphens. It must also come back unchanged from NormalizeIdentifier
            // and must not repeat an earlier id (compared ordinally).
            if (item is null || item.Id is not { Length: 32 } || !Guid.TryParseExact(item.Id, "N", out _) || InputSecurity.NormalizeIdentifier(item.Id, 32, "") != item.Id || !ids.Add(item.Id)) return false;
            // An empty DaysOfWeek list is allowed, and IsDue treats it as every day. Values 0 to 6
            // follow DayOfWeek, where Sunday is 0.
            if (item.DaysOfWeek is null || item.DaysOfWeek.Count > 7 || item.DaysOfWeek.Any(d => d is < 0 or > 6) || item.DaysOfWeek.Distinct().Count() != item.DaysOfWeek.Count) return false;
            if (!TimeOnly.TryParseExact(item.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return false;
            if (string.IsNullOrEmpty(item.MacroId) || InputSecurity.NormalizeIdentifier(item.MacroId, 80, "") != item.MacroId) return false;
            // When checkMacros is false, no macro lookup is done.
            if (checkMacros && !CanScheduleMacro(macros?.Macros.FirstOrDefault(m => m.Id == item.MacroId))) return false;
        }
        return true;
    }

    public static bool CanScheduleMacro(PcMessageMacro? macro) => macro is not null && macro.Broadcast && !PcMessageMacroRules.HasAnyVariable(macro.Body);

    public static bool IsDue(PcMessageSchedule schedule, DateTime localNow, bool alreadyRanToday)
    {
        // Example: with Time "09:00", a localNow of 09:07 gives 7 minutes elapsed, so the schedule
        // is due. At 09:10, or at 08:59 (negative elapsed), it is not.
        if (!schedule.Enabled || alreadyRanToday || schedule.DaysOfWeek.Count > 0 && !schedule.DaysOfWeek.Contains((int)localNow.DayOfWeek) || !TimeOnly.TryParseExact(schedule.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return false;
        var elapsed = localNow - localNow.Date.Add(time.ToTimeSpan());
        return elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Every call on the same local day gives the same id for a schedule.
    /// </summary>
    public static string BroadcastId(string id, DateTime localNow) => $"sched-{id}-{localNow:yyyyMMdd}";
    /// <summary>
    /// yyyyMMdd is fixed-width digits, so ordinal string order matches calendar order. A run
    /// recorded for today or any later date counts.
    /// </summary>
    public static bool HasRunOnOrAfterDate(IEnumerable<PcMessageScheduleRun> runs, string scheduleId, DateTime localNow) { var date = localNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture); return runs.Any(run => run.ScheduleId == scheduleId && string.CompareOrdinal(run.LocalDate, date) >= 0); }
}
