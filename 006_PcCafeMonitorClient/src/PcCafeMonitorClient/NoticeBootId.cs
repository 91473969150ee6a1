namespace PcCafeMonitorClient;

/// <summary>Identifies the current logon session, or failing that the current boot.</summary>
internal readonly record struct NoticeBootId(string Source, long Ticks)
{
    public const string LogonSource = "logon";
    public const string BootSource = "boot";
    private static readonly long LogonToleranceTicks = TimeSpan.FromSeconds(2).Ticks;
    private static readonly long BootToleranceTicks = TimeSpan.FromSeconds(90).Ticks;

    /// <summary>
    /// Sources must match exactly; a logon identity never equals a boot identity.
    /// </summary>
    public bool IsSameAs(NoticeBootId other) =>
        string.Equals(Source, other.Source, StringComparison.Ordinal)
        && Math.Abs(Ticks - other.Ticks) <= (Source == LogonSource
            ? LogonToleranceTicks
            : BootToleranceTicks);

    public static NoticeBootId Current(
        Func<long?>? logonTimeUtcTicks = null,
        Func<long>? tickCount64 = null,
        Func<DateTime>? utcNow = null)
    {
        try
        {
            long? explicitLogon = (logonTimeUtcTicks ?? SessionLogonTime.TryRead)();
            if (explicitLogon is { } logon)
                return new NoticeBootId(LogonSource, logon);
        }
        catch (Exception)
        {
            // Notification eligibility is not security policy. Treat unexpected
            // environment failures as an unknown logon time and fall back to the
            // boot-time identity rather than crashing.
        }

        // Boot time is derived: if now is 12:00:00 and uptime is 3,600,000 ms, the boot identity
        // is 11:00:00 UTC.
        long uptimeMs = (tickCount64 ?? (() => Environment.TickCount64))();
        var now = (utcNow ?? (() => DateTime.UtcNow))();
        return new NoticeBootId(
            BootSource,
            now.Ticks - TimeSpan.FromMilliseconds(uptimeMs).Ticks);
    }
}
