/*
 * Keeps per-seat hardware fingerprints and a capped list of detected component changes in memory,
 * loaded once from hardware-changes.json in the given directory. Track hands reports to a
 * MonitorSeatHardwareTracker that was preloaded with the stored seats; its read callback serves
 * Rows and its write callback feeds Apply, which updates seats and appends numbered changes. Read
 * merges stored changes with live seat status from the caller into a report, and Confirm stamps
 * unconfirmed changes. Access to seats and changes is guarded by _gate, and both a five-second
 * timer and Dispose call Flush.
 */
using System.Text.Json;

namespace ElbeDex;

using Timer = System.Threading.Timer;

/// <summary>
/// Durable no-database store for hardware fingerprints and seat replacements. The monitor owns it;
/// browsers can read and acknowledge the compact result but cannot erase detected history.
/// </summary>
public sealed partial class SeatHardwareFileStore : IDisposable
{
    /// <summary>
    /// Agent key used for every tracker call and every row, so all seats share one agent.
    /// </summary>
    private const string LocalAgent = "local";
    /// <summary>
    /// Loading keeps at most 2000 seats and Apply adds no new seat beyond that; changes past 20000
    /// are dropped from the front of the list.
    /// </summary>
    private const int MaxSeats = 2000, MaxChanges = 20000;
    /// <summary>
    /// Prune removes changes detected more than this long before its reference time.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(365);
    private readonly string _path;
    private readonly object _gate = new(), _flushGate = new();
    private readonly Dictionary<string, StoredSeat> _seats = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StoredChange> _changes = [];
    private readonly MonitorSeatHardwareTracker _tracker;
    private readonly Timer _timer;
    private long _nextId = 1;
    /// <summary>
    /// Set when an existing file is too large or fails to load; PreserveUnreadableFile moves that
    /// file aside and clears the flag.
    /// </summary>
    private bool _dirty, _disposed, _healthy = true, _preserveUnreadableFile;
    private DateTime _prunedAtUtc;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    public bool StorageHealthy { get { lock (_gate) return _healthy; } }

    public SeatHardwareFileStore(string directory, Action<string>? log = null)
    {
        string full = Path.GetFullPath(directory);
        _path = Path.Combine(full, "hardware-changes.json");
        try
        {
            Directory.CreateDirectory(full);
            if (File.Exists(_path))
            {
                // Files over 50,000,000 bytes are not parsed: the store starts empty and is
                // reported unhealthy.
                if (new FileInfo(_path).Length > 50_000_000)
                {
                    _healthy = false;
                    _preserveUnreadableFile = true;
                }
                else
                {
                    Document? document = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path), Json);
                    if (document != null)
                    {
                        // Seats with an empty or over-32-character number or no profile are
                        // skipped; numbers differing only in case collapse, and the later entry
                        // wins.
                        foreach (var seat in document.Seats.Take(MaxSeats))
                        {
                            int length = seat.PcNumber.Length;
                            if (length <= 0 || length > 32 || seat.Profile is null)
                                continue;
                            _seats[seat.PcNumber] = seat with { Profile = seat.Profile.Normalized() };
                        }
                        // Changes are filtered by number length and non-empty component first,
                        // then the first 20000 survivors are kept.
                        _changes.AddRange(document.Changes
                            .Where(change =>
                            {
                                int length = change.PcNumber.Length;
                                return length > 0 && length <= 32
                                    && change.Component.Length > 0;
                            })
                            .Take(MaxChanges));
                        // Keeps new ids above every loaded id, e.g. stored NextId 5 with highest
                        // id 9 gives 10; an empty, new file gives 1.
                        _nextId = Math.Max(1, Math.Max(document.NextId, _changes.Count == 0 ? 0 : _changes.Max(change => change.Id) + 1));
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught here, leaving the store empty; any other
            // exception escapes the constructor.
            _healthy = false;
            _preserveUnreadableFile = true;
            log?.Invoke($"hardware-changes load failed: {exception.Message}");
        }
        // _prunedAtUtc starts at its default, so this first call always prunes.
        Prune(DateTime.UtcNow);
        // Reads return the current seat rows, and writes go straight into Apply.
        _tracker = new MonitorSeatHardwareTracker(
            (_, _) => Task.FromResult(Rows()), (_, writes, _) => { Apply(writes); return Task.CompletedTask; }, _ => { }, message => log?.Invoke(message));
        // Gives the tracker the loaded seats before any Track call arrives.
        _tracker.Preload(LocalAgent, Rows());
        // First tick after five seconds, then every five seconds until Dispose.
        _timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public void Track(string pcNumber, string pcName, SeatHardwareProfile profile, DateTime? now = null, string frameId = "")
    {
        // Calls after Dispose, with a blank seat number, or with an empty profile are ignored
        // without error.
        if (_disposed || string.IsNullOrWhiteSpace(pcNumber) || profile.IsEmpty) return;
        _tracker.Track(LocalAgent, [new SeatHardwareReport(pcNumber.Trim(), (pcName ?? string.Empty).Trim(), profile, frameId ?? string.Empty)],
            now ?? DateTime.UtcNow);
    }

    public HardwareChangeReport Read(string range, Func<string, (bool ready, bool recent, string name, string mac)> live, DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // A range that Since does not resolve falls back to the last 30 days.
        DateTime since = HardwareChangeRanges.Since(range, now) ?? now.AddDays(-30);
        lock (_gate)
        {
            Prune(now);
            // Newest first; changes with the same timestamp order by higher id first.
            var changes = _changes.Where(change => change.DetectedAtUtc >= since && SeatHardwareProfile.IsTracked(change.Component))
                .OrderByDescending(change => change.DetectedAtUtc).ThenByDescending(change => change.Id).ToList();
            // At most 5000 changes are returned, and the report flags when more matched.
            bool truncated = changes.Count > 5000;
            if (truncated) changes = changes.Take(5000).ToList();
            var byPc = new Dictionary<string, List<HardwareChangeEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in changes)
            {
                if (!byPc.TryGetValue(change.PcNumber, out var list)) byPc[change.PcNumber] = list = [];
                list.Add(new HardwareChangeEntry(change.Id, change.DetectedAtUtc, change.Component, change.Before, change.After, change.ConfirmedAtUtc));
            }
            var seats = new List<HardwareChangeSeat>();
            int readyCount = 0;
            // Only stored seats appear, so grouped changes whose seat number has no stored seat
            // are left out.
            foreach (var seat in _seats.Values)
            {
                var (ready, recent, name, mac) = live(seat.PcNumber);
                if (ready) readyCount++;
                byPc.TryGetValue(seat.PcNumber, out var entries);
                // The stored MAC wins; the live MAC is used only when none is stored.
                seats.Add(new HardwareChangeSeat(seat.PcNumber, seat.PcName, recent, ready, name ?? string.Empty, seat.Mac.Length > 0 ? seat.Mac : mac ?? string.Empty,
                    seat.Profile, seat.FirstSeenAtUtc, seat.UpdatedAtUtc, entries ?? []));
            }
            // The unconfirmed count and latest detection time cover all retained tracked changes,
            // not just the range; DefaultIfEmpty makes the time null when there are none.
            return new HardwareChangeReport(range, since, now, true, readyCount, truncated, _changes.Count(change => !change.ConfirmedAtUtc.HasValue && SeatHardwareProfile.IsTracked(change.Component)),
                _changes.Where(change => SeatHardwareProfile.IsTracked(change.Component)).Select(change => (DateTime?)change.DetectedAtUtc).DefaultIfEmpty().Max(), seats, _healthy);
        }
    }

    public IReadOnlyDictionary<string, int> ReadUnconfirmedCountsBySeat()
    {
        lock (_gate)
            return _changes.Where(change => !change.ConfirmedAtUtc.HasValue && SeatHardwareProfile.IsTracked(change.Component))
                .GroupBy(change => change.PcNumber, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
    }

    public HardwareChangeConfirmResult Confirm(HardwareChangeConfirmRequest request, string by, DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // Only positive ids and trimmed seat numbers of 1 to 32 characters count, each capped at
        // 500 entries.
        var ids = new HashSet<long>((request.Ids ?? []).Where(id => id > 0).Take(500));
        var seats = new HashSet<string>((request.Seats ?? []).Select(seat => (seat ?? string.Empty).Trim())
            .Where(seat => seat.Length is > 0 and <= 32).Take(500), StringComparer.OrdinalIgnoreCase);
        int updated = 0;
        lock (_gate)
        {
            for (int i = 0; i < _changes.Count; i++)
            {
                var change = _changes[i];
                // Already confirmed changes keep their first stamp; All confirms every open
                // change.
                if (!change.ConfirmedAtUtc.HasValue && (request.All || ids.Contains(change.Id) || seats.Contains(change.PcNumber)))
                {
                    // The confirmer is trimmed and cut to 64 characters, or left empty.
                    _changes[i] = change with { ConfirmedAtUtc = now, ConfirmedBy = (by ?? string.Empty).Trim() is { Length: > 0 } text ? text[..Math.Min(64, text.Length)] : string.Empty };
                    updated++;
                }
            }
            if (updated > 0) _dirty = true;
            // This remaining count includes untracked components, unlike the counts in Read.
            return new HardwareChangeConfirmResult(updated, _changes.Count(change => !change.ConfirmedAtUtc.HasValue));
        }
    }

    public int UnconfirmedCount { get { lock (_gate) return _changes.Count(change => !change.ConfirmedAtUtc.HasValue); } }

    private void PreserveUnreadableFile()
    {
        // The file is renamed with a millisecond UTC suffix; a missing file is ignored, but other
        // move errors propagate and leave the flag set.
        try { File.Move(_path, _path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: false); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
        _preserveUnreadableFile = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing with a wait handle signals once running timer callbacks end, so a Flush in
        // progress gets up to ten seconds before the final Flush.
        using (var complete = new ManualResetEvent(false)) if (_timer.Dispose(complete)) complete.WaitOne(TimeSpan.FromSeconds(10));
        Flush();
    }

    private IReadOnlyList<SeatHardwareRow> Rows()
    {
        // Returns a copied list taken under the lock, so callers never enumerate live state.
        lock (_gate) return _seats.Values.Select(seat => new SeatHardwareRow(LocalAgent, seat.PcNumber, seat.PcName, seat.Mac, seat.Profile, seat.FirstSeenAtUtc, seat.UpdatedAtUtc)).ToList();
    }

    private void Apply(IReadOnlyList<SeatHardwareWrite> writes)
    {
        lock (_gate)
        {
            foreach (var write in writes)
            {
                // Writes for unknown seats once 2000 exist are dropped together with their
                // changes.
                _seats.TryGetValue(write.PcNumber, out var previous);
                if (previous != null || _seats.Count < MaxSeats)
                {
                    // FirstSeenAtUtc survives from the previous entry; the name is cut to 64
                    // characters.
                    _seats[write.PcNumber] = new StoredSeat(write.PcNumber,
                        write.PcName.Length <= 64 ? write.PcName : write.PcName[..64],
                        write.Profile.Mac, write.Profile, previous?.FirstSeenAtUtc ?? write.AtUtc, write.AtUtc);
                    foreach (var change in write.Changes)
                        _changes.Add(new StoredChange(_nextId++, write.PcNumber, write.AtUtc, change.Component, Clip(change.Before), Clip(change.After), null, string.Empty));
                }
            }
            while (_changes.Count > MaxChanges) _changes.RemoveAt(0);
            // Set after trimming the oldest changes, even when writes was empty.
            _dirty = true;
        }
    }

    private void Prune(DateTime now)
    {
        // Runs at most once per hour of the supplied time.
        if (now - _prunedAtUtc < TimeSpan.FromHours(1)) return;
        _prunedAtUtc = now;
        int before = _changes.Count;
        // With now at day 400, anything detected before day 35 is removed.
        _changes.RemoveAll(change => change.DetectedAtUtc < now - Retention);
        if (_changes.Count != before) _dirty = true;
    }

    /// <summary>
    /// Cuts stored before and after values to 400 characters.
    /// </summary>
    private static string Clip(string value) => value.Length <= 400 ? value : value[..400];

    private sealed record StoredSeat(string PcNumber, string PcName, string Mac, SeatHardwareProfile Profile, DateTime FirstSeenAtUtc, DateTime UpdatedAtUtc);
    private sealed record StoredChange(long Id, string PcNumber, DateTime DetectedAtUtc, string Component, string Before, string After, DateTime? ConfirmedAtUtc, string ConfirmedBy);
    /// <summary>
    /// Serialized shape of hardware-changes.json, read with web defaults.
    /// </summary>
    private sealed record Document(int Version, long NextId, IReadOnlyList<StoredSeat> Seats, IReadOnlyList<StoredChange> Changes);
}
