namespace ElbeDex;

public static class DateTimeConverter
{
    /// <summary>
    /// The same instant as a UTC wall-clock value of Kind Unspecified, which
    /// TimeZoneInfo.ConvertTimeFromUtc accepts whatever zone is passed.
    /// </summary>
    public static DateTime ToUnspecifiedKindUtc(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
    }
}
