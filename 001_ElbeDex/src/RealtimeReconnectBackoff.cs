namespace ElbeDex;

/// <summary>
/// Bounded, capped, jittered exponential backoff for the long-lived realtime
/// watch loops. A loop that gets no session at all — a missing token, a server
/// that never answers, a socket that is refused — must back off instead of
/// spinning.
/// </summary>
internal sealed class RealtimeReconnectBackoff
{
    /// <summary>The floor and the base of the curve.</summary>
    public static readonly TimeSpan MinimumDelay = TimeSpan.FromSeconds(10);

    /// <summary>The cap on any single wait.</summary>
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(1);

    /// <summary>A session that ended sooner than this counts as a failure.</summary>
    public static readonly TimeSpan DefaultHealthySession = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _minimumDelay;
    private readonly TimeSpan _maximumDelay;
    private readonly Func<double> _nextUnitSample;
    private int _failureCount;

    public RealtimeReconnectBackoff()
        : this(MinimumDelay, MaximumDelay)
    {
    }

    public RealtimeReconnectBackoff(TimeSpan minimumDelay, TimeSpan maximumDelay)
        : this(minimumDelay, maximumDelay, nextUnitSample: null)
    {
    }

    internal RealtimeReconnectBackoff(
        TimeSpan minimumDelay,
        TimeSpan maximumDelay,
        Func<double>? nextUnitSample)
    {
        // A non-positive minimum falls back to 10 s. A maximum below the minimum is raised to the
        // minimum.
        _minimumDelay = minimumDelay > TimeSpan.Zero ? minimumDelay : MinimumDelay;
        _maximumDelay = maximumDelay >= _minimumDelay ? maximumDelay : _minimumDelay;
        // The sample is expected in [0, 1), as Random.NextDouble gives. The injectable form makes
        // the jitter deterministic.
        _nextUnitSample = nextUnitSample ?? (() => Random.Shared.NextDouble());
    }

    /// <summary>
    /// The delay before the next attempt after a failed session. Each failure
    /// doubles the window up to the cap, and the wait itself is jittered between
    /// half and one and a half times the window, never beyond the cap, so a
    /// fleet of desks that all lost the server at the same moment do not all
    /// come back on the same tick.
    /// </summary>
    public TimeSpan RegisterFailure()
    {
        // The count is capped at 6 so Math.Pow stays bounded. With the defaults the window runs
        // 10, 20, 40 s and reaches the 60 s cap at the fourth failure.
        _failureCount = Math.Min(_failureCount + 1, 6);
        var windowSeconds = Math.Min(
            _maximumDelay.TotalSeconds,
            _minimumDelay.TotalSeconds * Math.Pow(2, _failureCount - 1));
        // The jitter factor lies in [0.5, 1.5).
        var jitter = 0.5 + _nextUnitSample();
        // For example, a 40 s window with sample 0.9 waits 56 s, while a 60 s window with factor
        // 1.4 gives 84 s, clamped to 60. The wait never drops below half the window.
        return TimeSpan.FromSeconds(Math.Clamp(windowSeconds * jitter, windowSeconds * 0.5, _maximumDelay.TotalSeconds));
    }

    /// <summary>Restart from the floor after a healthy session.</summary>
    public void Reset() => _failureCount = 0;

    /// <summary>
    /// Whether a session that ended now had been up long enough to count as
    /// healthy. A connection that closes instantly must not reset the curve,
    /// or one bad server reply would reintroduce the reconnect flood.
    /// </summary>
    public static bool ShouldResetAfterSession(TimeSpan sessionDuration, TimeSpan healthyThreshold)
        => sessionDuration >= healthyThreshold;
}
