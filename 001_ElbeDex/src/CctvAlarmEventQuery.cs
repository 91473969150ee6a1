/*
 * A query record holds the filters and result count for an alarm event lookup, with defaults for
 * each. A helper normalizes the acknowledgement filter to one of three constants.
 */
namespace ElbeDex;

public sealed record CctvAlarmEventQuery(
    string FromUtc = "",
    string ToUtc = "",
    string DeviceId = "",
    string AlarmKind = "",
    string TriggerKind = "",
    int Take = 100,
    string Acknowledged = CctvAcknowledgeFilters.All);

public static class CctvAcknowledgeFilters
{
    public const string All = "";
    public const string Acknowledged = "yes";
    public const string Unacknowledged = "no";

    public static string Normalize(string? value)
    {
        // Null becomes empty before trimming and lowercasing, so " YES " yields "yes", and any
        // other text, such as "maybe", falls back to All.
        var text = (value ?? string.Empty).Trim().ToLowerInvariant();
        return text == Acknowledged || text == Unacknowledged
            ? text
            : All;
    }
}
