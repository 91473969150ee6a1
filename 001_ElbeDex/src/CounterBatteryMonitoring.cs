/*
 * Plain records for counter battery monitoring: an expiring session, warn and critical percentage
 * limits, service events that can be marked undone, and service requests.
 */
namespace ElbeDex;

public sealed record CounterMonitoringSession(string Token, string StaffName, DateTime ExpiresAtUtc);

public sealed record CounterBatteryLimits(int Warn = 30, int Critical = 15)
{
    /// <summary>
    /// The defaults pass: Critical 15 lies within 1 to 49, and Warn 30 is above it and at most 80.
    /// </summary>
    public bool Valid => Critical is >= 1 and <= 49 && Warn > Critical && Warn <= 80;
}

public sealed record CounterBatteryServiceEvent(
    string EventId,
    string PcNumber,
    string DeviceId,
    string Kind,
    DateTime AtUtc,
    string Actor,
    int? Percent,
    DateTime? UndoneAtUtc = null);

public sealed record CounterBatteryPreferences(CounterBatteryLimits Limits, IReadOnlyList<CounterBatteryServiceEvent> Events);
public sealed record CounterBatteryServiceRequest(string RequestId, string PcNumber, string DeviceId, string Kind, string? EventId = null);
