using System.Collections.Generic;

namespace ElbeDex;

// Request and result bodies of the local server's api/rf routes (capture, rolling-pattern
// analysis, transmit, retune) and the guest-seat RF control reply. No caller in this library
// reads their members yet beyond TimeoutSeconds; the rest follows the routes and RfSignalSnapshot.

public sealed record RfCaptureSignalRequest(long FrequencyHz, int TimeoutSeconds);

public sealed record RfCaptureSignalResult(RfSignalSnapshot Signal);

public sealed record RfRollingPatternStartRequest(long FrequencyHz);

public sealed record RfRollingPatternSessionSnapshot(string SessionId, int CapturedSampleCount);

public sealed record RfRollingPatternCaptureResult(RfRollingPatternSessionSnapshot Session);

public sealed record RfRollingPatternApplyRequest(string ProfileId, string ButtonId);

public sealed record RfRollingPatternApplyResult(RfRemoteProfileSnapshot Profile);

public sealed record RfTransmitResult(bool Success, string Message);

public sealed record RfRetuneProfileSignalsRequest(long FrequencyHz);

public sealed record RfRetuneProfileSignalsResult(RfRemoteProfileSnapshot Profile);

public sealed record RfGuestSeatControlSnapshot(bool IsAvailable, string Message);

/// <summary>
/// Guest-seat action of an RF button: "on", "off", or empty for none.
/// </summary>
public static class RfGuestSeatControlActions
{
    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "on" or "off" ? normalized : string.Empty;
    }
}

/// <summary>
/// Who asked for an RF transmission; an empty source counts as "manual".
/// </summary>
public static class RfTransmitSources
{
    public const string Manual = "manual";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Length == 0 ? Manual : normalized;
    }
}
