namespace ElbeDex;

/// <summary>
/// Keeps one reported link speed per adapter and promotes a new value only
/// after repeated reports over the confirmation window.
/// </summary>
public sealed class LanLinkSpeedStabilizer
{
    public static readonly TimeSpan ConfirmationAfter = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MaxReadingGap = TimeSpan.FromMinutes(3);
    public const int ConfirmationSightings = 5;
    private const int MaxAdapters = 16;

    private readonly object _gate = new();
    private readonly Dictionary<string, State> _states = new(StringComparer.OrdinalIgnoreCase);
    private string _lastAdapterId = string.Empty;

    /// <summary>
    /// Returns the stable reported link speed in bits/second.
    /// </summary>
    public long Observe(string adapterId, long bitsPerSecond, bool userActive, DateTime nowUtc)
    {
        // The method returns 0 for a non-positive speed or an empty id. A new speed becomes stable
        // only after at least 5 sightings and 10 minutes since the first one, with no gap over 3
        // minutes. With readings every 2 minutes, the 5th sighting at minute 8 is not enough; the
        // 6th at minute 10 promotes it.
        adapterId ??= string.Empty;

        lock (_gate)
        {
            if (bitsPerSecond <= 0 || string.IsNullOrEmpty(adapterId) || !string.Equals(_lastAdapterId, adapterId, StringComparison.OrdinalIgnoreCase))
            {
                // Pending candidates are dropped on disconnect or when the adapter changes.
                foreach (var existing in _states.Values)
                    existing.ResetCandidate();
                _lastAdapterId = adapterId;
                if (bitsPerSecond <= 0 || _lastAdapterId.Length == 0)
                    return 0;
            }

            if (!_states.TryGetValue(adapterId, out var state))
            {
                // A newly seen adapter is only tracked while the user is active.
                if (!userActive)
                    return 0;
                // Past 16 adapters, every entry is dropped, including the stable speeds.
                if (_states.Count >= MaxAdapters)
                    _states.Clear();
                // A new state starts with a stable speed of 0, so a fresh adapter reports 0 until
                // its first speed is confirmed.
                state = new State();
                _states[adapterId] = state;
            }

            var elapsed = nowUtc - state.LastReadingUtc;
            // A clock moving backwards, or a gap over 3 minutes, restarts the candidate. A new
            // state's default timestamp always causes this reset.
            if (elapsed < TimeSpan.Zero || elapsed > MaxReadingGap)
                state.ResetCandidate();

            // Readings taken while idle, or that match the stable speed, cancel any pending
            // candidate.
            if (!userActive || bitsPerSecond == state.StableBps)
            {
                state.LastReadingUtc = nowUtc;
                state.ResetCandidate();
                return state.StableBps;
            }

            if (elapsed == TimeSpan.Zero)
                return state.StableBps; // Two calls in the same tick count as one sighting.

            state.LastReadingUtc = nowUtc;

            if (state.CandidateBps != bitsPerSecond)
            {
                state.ResetCandidate();
                state.CandidateBps = bitsPerSecond;
                state.CandidateSinceUtc = nowUtc;
            }

            // The reading that starts a candidate counts as its first sighting.
            state.CandidateSightings++;
            if (state.CandidateSightings >= ConfirmationSightings && nowUtc - state.CandidateSinceUtc >= ConfirmationAfter)
            {
                state.StableBps = bitsPerSecond;
                state.ResetCandidate();
            }

            return state.StableBps;
        }
    }

    private sealed class State
    {
        public long StableBps;
        public long CandidateBps;
        public int CandidateSightings;
        public DateTime CandidateSinceUtc;
        public DateTime LastReadingUtc;

        public void ResetCandidate()
        {
            CandidateBps = 0;
            CandidateSightings = 0;
        }
    }
}
