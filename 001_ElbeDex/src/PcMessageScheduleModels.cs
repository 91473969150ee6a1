namespace ElbeDex;

/// <summary>
/// A daily scheduled broadcast of one macro at Time ("HH:mm") on the listed days (DayOfWeek
/// numbers; empty means every day).
/// </summary>
public sealed record PcMessageSchedule(string Id, bool Enabled, List<int> DaysOfWeek, string Time, string MacroId);

public sealed record PcMessageScheduleDocument(int Revision, List<PcMessageSchedule> Items);
