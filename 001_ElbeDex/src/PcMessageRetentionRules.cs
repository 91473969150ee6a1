namespace ElbeDex;

/// <summary>
/// How long counter-PC chat messages are kept: loading shows only newer messages and the cleanup
/// deletes those at or before the same cutoff.
/// </summary>
public static class PcMessageRetentionRules
{
    // The first commit names no period; one day covers a seat session and its follow-up.
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    public static DateTime CutoffUtc(DateTime utcNow)
    {
        var now = utcNow.Kind == DateTimeKind.Local ? utcNow.ToUniversalTime() : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        return now - Retention;
    }
}
