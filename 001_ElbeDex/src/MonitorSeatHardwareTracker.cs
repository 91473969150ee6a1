using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElbeDex;

/// <summary>
/// Turns live agent frames into confirmed hardware facts for the PostgreSQL
/// mirror.
///
/// An agent frame is one sample. The agent may have just finished upgrading
/// the machine, adding RAM, or replacing a board, so one sample must never
/// enter the record. A candidate profile has to return UNCHANGED TWICE, at
/// least ConfirmAfter apart. A frame id already counted toward the candidate
/// never counts again, no matter which page asked or how often. A frame that
/// differs from the candidate always restarts the observation, and so does
/// a gap of more than PendingGapLimit between two sightings: the waiting time
/// would be unobserved uptime rather than proof.
///
/// A seat is not dropped when its computer disappears.
/// </summary>
public sealed class MonitorSeatHardwareTracker
{
    /// <summary>A replacement must persist at least this long.</summary>
    public static readonly TimeSpan ConfirmAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Between two sightings of a pending replacement more than this apart
    /// the waiting time is unobserved uptime.
    /// </summary>
    public static readonly TimeSpan PendingGapLimit = TimeSpan.FromMinutes(5);

    public const int ConfirmSightings = 2;
    private const int MaxPendingFrames = 512;
    public const int MaxWritesPerStatement = 50;
    public const int MaxChangesPerStatement = 400;

    private sealed class SeatState
    {
        public SeatHardwareProfile? Current;
        public string Accepted = string.Empty;
        public string PendingFingerprint = string.Empty;
        /// <summary>
        /// The exact frames already counted toward the pending profile. A
        /// sighting arriving through one of these frames is ignored.
        /// </summary>
        public List<string>? PendingFrames;
        public int PendingCount;
        public DateTime PendingSinceUtc;
        public DateTime PendingLastSeenUtc;
    }

    private sealed class AgentState
    {
        public readonly Dictionary<string, SeatState> Seats =
            new(StringComparer.OrdinalIgnoreCase);

        public readonly Queue<SeatHardwareWrite> Writes = new();

        public bool Loaded;
        public bool Loading;
        public bool Writing;
        public int Failures;
    }

    private readonly Func<string, CancellationToken, Task<IReadOnlyList<SeatHardwareRow>>> _load;
    private readonly Func<string, IReadOnlyList<SeatHardwareWrite>, CancellationToken, Task> _save;
    private readonly Action<string> _changed;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<string, AgentState> _agents;
    private readonly SemaphoreSlim _loadGate;
    private readonly SemaphoreSlim _saveGate;
    private long _baselines;
    private long _confirmed;
    private long _dropped;

    public MonitorSeatHardwareTracker(
        Func<string, CancellationToken, Task<IReadOnlyList<SeatHardwareRow>>> load,
        Func<string, IReadOnlyList<SeatHardwareWrite>, CancellationToken, Task> save,
        Action<string> changed,
        Action<string> log)
    {
        _load = load;
        _save = save;
        _changed = changed;
        _log = log;
        _agents = new ConcurrentDictionary<string, AgentState>(StringComparer.Ordinal);
        // Across all agents, at most 8 loads and 4 saves run at the same time.
        _loadGate = new SemaphoreSlim(8, 8);
        _saveGate = new SemaphoreSlim(4, 4);
    }

    public (long Baselines, long Confirmed, long Dropped, int Agents) Stats
        => (Interlocked.Read(ref _baselines), Interlocked.Read(ref _confirmed),
            Interlocked.Read(ref _dropped), _agents.Count);

    /// <summary>
    /// Adopt the mirror's current picture. Rows only ever fill in seats the
    /// agent has not reported: a value the agent already confirmed is newer
    /// than anything PostgreSQL holds.
    /// </summary>
    public void Preload(string agentId, IReadOnlyList<SeatHardwareRow> rows)
    {
        // Preload marks the agent loaded at once, so frames are applied from then on without a
        // separate load.
        var agent = _agents.GetOrAdd(agentId, static _ => new AgentState());
        lock (agent)
        {
            Seed(agent, rows);
            agent.Loaded = true;
        }
    }

    public void Track(string agentId, IReadOnlyList<SeatHardwareReport> reports, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(agentId) || reports.Count == 0) return;

        var agent = _agents.GetOrAdd(agentId, static _ => new AgentState());
        List<SeatHardwareWrite>? produced = null;
        bool startLoad = false;
        lock (agent)
        {
            // Frames skipped here are lost, not replayed. Observation for those seats begins with
            // the first frame after Loaded is set.
            if (!agent.Loaded)
            {
                // The first frame an agent sends can land before its preload
                // finishes. Frames that arrive before the load completes are
                // skipped.
                if (!agent.Loading)
                {
                    agent.Loading = true;
                    startLoad = true;
                }
            }
            else
            {
                foreach (var report in reports)
                {
                    var write = Apply(agent, report, nowUtc);
                    if (write is not null) (produced ??= new List<SeatHardwareWrite>()).Add(write);
                }
            }
        }
        // The load starts outside the lock, because it awaits I/O.
        if (startLoad) _ = LoadAsync(agentId, agent);
        if (produced is not null) Enqueue(agentId, agent, produced);
    }

    public void Forget(string agentId) => _agents.TryRemove(agentId, out _);

    public bool IsLoaded(string agentId)
        => _agents.TryGetValue(agentId, out var a) && a.Loaded;

    public SeatHardwareProfile? CurrentOf(string agentId, string pcNumber)
    {
        if (!_agents.TryGetValue(agentId, out var agent)) return null;
        lock (agent)
        {
            return agent.Seats.TryGetValue(pcNumber, out var seat) ? seat.Current : null;
        }
    }

    public async Task DrainAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // DrainAsync returns at the deadline even while work remains. It does not report whether
        // draining finished.
        while (DateTime.UtcNow < deadline)
        {
            bool busy = false;
            foreach (var agent in _agents.Values)
            {
                lock (agent)
                {
                    if (agent.Loading || agent.Writing || agent.Writes.Count > 0) busy = true;
                }
            }
            if (!busy) return;
            await Task.Delay(20).ConfigureAwait(false);
        }
    }

    private static void Seed(AgentState agent, IReadOnlyList<SeatHardwareRow> rows)
    {
        foreach (var row in rows)
        {
            // Seats the agent has already reported are kept, because tracked state is newer than
            // the stored row.
            if (agent.Seats.ContainsKey(row.PcNumber)) continue;
            // Whatever PostgreSQL holds is already confirmed, so it becomes
            // the accepted baseline.
            agent.Seats[row.PcNumber] = new SeatState
            {
                Current = row.Profile,
                Accepted = row.Profile.Fingerprint()
            };
        }
    }

    private SeatHardwareWrite? Apply(AgentState agent, SeatHardwareReport report, DateTime nowUtc)
    {
        string pc = (report.PcNumber ?? string.Empty).Trim();
        // Seat numbers are trimmed and must be 1 to 32 characters long. Reports with no profile or
        // an empty profile are ignored without touching state.
        if (pc.Length is 0 or > 32 || report.Profile is null || report.Profile.IsEmpty)
            return null;

        if (!agent.Seats.TryGetValue(pc, out var seat))
        {
            // Bound the per-agent state.
            if (agent.Seats.Count >= 4000) return null;
            seat = new SeatState();
            agent.Seats[pc] = seat;
        }

        string fp = report.Profile.Fingerprint();
        // A frame matching the accepted profile ends any pending candidate. A replacement
        // therefore has to be seen without interruption.
        if (fp == seat.Accepted)
        {
            seat.PendingFingerprint = string.Empty;
            seat.PendingFrames = null;
            seat.PendingCount = 0;
            return null;
        }
        // The first profile seen for a seat with no loaded row becomes its baseline immediately.
        // It carries no change history.
        if (seat.Current is null)
        {
            seat.Current = report.Profile;
            seat.Accepted = fp;
            Interlocked.Increment(ref _baselines);
            return new SeatHardwareWrite(pc, report.PcName, report.Profile,
                Array.Empty<SeatHardwareChange>(), nowUtc);
        }
        string frame = report.FrameId ?? string.Empty;

        // The fingerprint differs, but no known part disagrees, so the difference lies only in
        // parts that were unknown. These are learned at once, without confirmation.
        if (SeatHardwareProfile.Diff(seat.Current, report.Profile).Count == 0)
        {
            // Nothing differs from what is already accepted: drop any
            // candidate and only learn parts that are still unknown.
            seat.Accepted = fp;
            seat.PendingFingerprint = string.Empty;
            seat.PendingFrames = null;
            seat.PendingCount = 0;
            return LearnLocked(seat, pc, report, nowUtc);
        }

        bool sameProfile = seat.PendingFingerprint == fp;
        // A different candidate starts a fresh set of frames, so a frame counted for an earlier
        // candidate may count again here.
        if (!sameProfile) seat.PendingFrames = null;
        // A sighting counts only when its frame has not been counted for
        // this candidate before. The set resets with the candidate.
        bool progress;
        // An empty frame id counts as progress on every sighting, so the same frame repeated could
        // confirm a change.
        if (frame.Length == 0)
        {
            // A frame that carries no identity cannot be checked, so it counts.
            progress = true;
        }
        else
        {
            var seen = seat.PendingFrames;
            progress = seen is null
                || !seen.Contains(frame, StringComparer.Ordinal);
        }

        var gap = nowUtc - seat.PendingLastSeenUtc;
        // PendingLastSeenUtc keeps its value from an older candidate or stays at its default. That
        // is why a count of zero also forces a restart instead of trusting the gap. A negative gap
        // means the clock moved backwards, and it restarts as well.
        if (!sameProfile || seat.PendingCount == 0 || gap < TimeSpan.Zero || gap > PendingGapLimit)
        {
            // A new candidate, or a gap in which the agent was not being
            // watched: start the observation over. The same line guards
            // against a timestamp that moved backwards.
            seat.PendingFingerprint = fp;
            seat.PendingCount = 0;
        }

        if (progress)
        {
            if (seat.PendingCount == 0) seat.PendingSinceUtc = nowUtc;
            seat.PendingCount++;
            seat.PendingLastSeenUtc = nowUtc;
            if (frame.Length > 0)
            {
                var seen = seat.PendingFrames
                    ?? (seat.PendingFrames = new List<string>());
                seen.Add(frame);
                // Only the newest MaxPendingFrames ids are remembered. An id evicted here would
                // count again if it came back.
                if (seen.Count > MaxPendingFrames) seen.RemoveAt(0);
            }
        }

        // Confirming needs at least ConfirmSightings counted sightings spanning ConfirmAfter.
        // Because a gap above PendingGapLimit restarts the count, two sightings alone can never
        // span ten minutes, so at least three are needed. Example: sightings at 0, 4, 8 and 11
        // minutes confirm at 11, but sightings at 0 and 10 restart at 10.
        if (seat.PendingCount < ConfirmSightings
            || seat.PendingLastSeenUtc - seat.PendingSinceUtc < ConfirmAfter)
            return null;

        // The accepted profile is the current one merged with the candidate. The changes written
        // are the differences between current and merged, not between current and the raw report.
        var accepted = seat.Current.Merge(report.Profile);
        var merged = SeatHardwareProfile.Diff(seat.Current, accepted);
        // All pending state clears on acceptance, so the next different profile starts from zero.
        seat.Accepted = fp;
        seat.PendingFingerprint = string.Empty;
        seat.PendingFrames = null;
        seat.PendingCount = 0;
        if (merged.Count == 0)
        {
            // The candidate was all unknown parts and every known one agreed.
            // Nothing changed, so there is nothing to write or to log.
            if (accepted == seat.Current) return null;
            seat.Current = accepted;
            return new SeatHardwareWrite(pc, report.PcName, accepted,
                Array.Empty<SeatHardwareChange>(), nowUtc);
        }
        seat.Current = accepted;
        Interlocked.Increment(ref _confirmed);
        return new SeatHardwareWrite(pc, report.PcName, accepted, merged, nowUtc);
    }

    private static SeatHardwareWrite? LearnLocked(
        SeatState seat, string pc, SeatHardwareReport report, DateTime nowUtc)
    {
        var learned = seat.Current!.Learn(report.Profile);
        if (learned == seat.Current) return null;
        seat.Current = learned;
        return new SeatHardwareWrite(pc, report.PcName, learned,
            Array.Empty<SeatHardwareChange>(), nowUtc);
    }

    private async Task LoadAsync(string agentId, AgentState agent)
    {
        try
        {
            await _loadGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var rows = await _load(agentId, CancellationToken.None).ConfigureAwait(false);
                lock (agent)
                {
                    Seed(agent, rows);
                    agent.Loaded = true;
                }
            }
            finally { _loadGate.Release(); }
        }
        catch (Exception ex) { _log($"monitor-hardware load failed agent={agentId}: {ex.Message}"); }
        finally { lock (agent) { agent.Loading = false; } }
    }

    private void Enqueue(string agentId, AgentState agent, List<SeatHardwareWrite> writes)
    {
        bool start;
        lock (agent)
        {
            foreach (var w in writes) agent.Writes.Enqueue(w);
            // When the queue exceeds 2000 writes, the oldest are discarded first and counted as
            // dropped.
            const int cap = 2000;
            while (agent.Writes.Count > cap)
            {
                agent.Writes.Dequeue();
                Interlocked.Increment(ref _dropped);
            }
            // Only one write loop runs per agent. Writing stays true until that loop finds the
            // queue empty under the lock.
            start = !agent.Writing;
            agent.Writing = true;
        }
        if (start) _ = WriteLoopAsync(agentId, agent);
    }

    private async Task WriteLoopAsync(string agentId, AgentState agent)
    {
        while (true)
        {
            List<SeatHardwareWrite> batch;
            lock (agent)
            {
                if (agent.Writes.Count == 0)
                {
                    // Writing is cleared under the same lock that Enqueue uses. A write enqueued
                    // after this point therefore starts a new loop and is never stranded.
                    agent.Writing = false;
                    return;
                }
                // Writes of one seat are merged into a single row, and a
                // round is bounded by rows and by changes; the rest stay
                // queued for the next round in order.
                var merged = new Dictionary<string, SeatHardwareWrite>(StringComparer.OrdinalIgnoreCase);
                int changes = 0;
                while (agent.Writes.Count > 0)
                {
                    var next = agent.Writes.Peek();
                    // A write for a seat already in the round merges into that row, so it never
                    // counts against the row limit.
                    bool fresh = !merged.ContainsKey(next.PcNumber);
                    // The merged.Count > 0 test always admits the first queued write, even one
                    // whose changes alone exceed MaxChangesPerStatement. Without it, such a write
                    // would block the queue forever.
                    if (merged.Count > 0 && ((fresh && merged.Count >= MaxWritesPerStatement)
                        || changes + next.Changes.Count > MaxChangesPerStatement)) break;
                    agent.Writes.Dequeue();
                    changes += next.Changes.Count;
                    if (merged.TryGetValue(next.PcNumber, out var held))
                    {
                        // Changes are concatenated in queue order, so history keeps its sequence
                        // within the merged row.
                        var combined = next with
                        {
                            // The later write keeps its profile and carries
                            // the earlier changes first.
                            Changes = new ValueList<SeatHardwareChange>(held.Changes.Concat(next.Changes).ToArray())
                        };
                        merged[next.PcNumber] = combined;
                    }
                    else merged[next.PcNumber] = next;
                }
                batch = merged.Values.ToList();
            }

            // Retry a failed round with a short backoff.
            bool ok = false;
            // A round gets three attempts, with delays of 5, 10 and 15 seconds after each failure,
            // including the last.
            for (int attempt = 1; attempt <= 3 && !ok; attempt++)
            {
                try
                {
                    await _saveGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await _save(agentId, batch, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally { _saveGate.Release(); }
                    ok = true;
                    lock (agent) { agent.Failures = 0; }
                    // Only notify for rounds that added history.
                    if (batch.Any(static write => write.Changes.Count > 0)) _changed(agentId);
                }
                catch (Exception ex)
                {
                    _log($"monitor-hardware save failed agent={agentId} rows={batch.Count} attempt={attempt}: {ex.Message}");
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 5)).ConfigureAwait(false);
                }
            }
            if (!ok)
            {
                // The whole round is gone; count it as dropped.
                Interlocked.Add(ref _dropped, batch.Count);
                lock (agent) { agent.Failures++; }
            }
        }
    }
}
