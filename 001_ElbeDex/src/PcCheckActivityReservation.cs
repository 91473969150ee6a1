/*
 * Holds a shared read lease on the activity lock for one run id at a time. A 15-second timer and
 * every public call check expiry under one lock. An unstarted reservation lapses 90 seconds after
 * its last renewal.
 */
using System.Threading;

namespace ElbeDex;
/// <summary>준비/실행 유예 시간이 지나면 자동으로 비워지는 유지기간 창이다.</summary>
public sealed class PcCheckActivityReservation : IDisposable {
    private readonly string _root;
    private readonly TimeProvider _time;
    private readonly ITimer _timer;
    private readonly object _sync = new();
    private FileStream? _lease;
    private string? _runId;
    private DateTimeOffset _expires;
    private bool _running;
    public PcCheckActivityReservation(string root, TimeProvider? time = null) {
        _root = root; _time = time ?? TimeProvider.System;
        _timer = _time.CreateTimer(_ => { lock (_sync) Expire(); }, null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }
    /// <summary>
    /// A started run never expires here, so only Release or Dispose clears it.
    /// </summary>
    private void Expire() {
        if (!_running && _time.GetUtcNow() >= _expires) Clear();
    }
    private void Clear() { _lease?.Dispose(); _lease = null; _runId = null; _running = false; }
    public bool IsReserved { get { lock (_sync) { Expire(); return _lease is not null; } } }
    public bool TryReserve(string runId, bool started = false) {
        lock (_sync) {
            Expire();
            // Another run id is refused, while the same id renews its reservation.
            if (_runId is not null && _runId != runId) return false;
            _lease ??= PcCheckActivityLease.TryAcquire(_root, update: false);
            if (_lease is null) return false;
            // The |= keeps started sticky, so a later call with started false cannot demote a
            // running reservation.
            _runId = runId; _running |= started;
            // If reserved at t=0, expiry is at t=90s, and the timer clears it between 90 and 105
            // seconds.
            _expires = _time.GetUtcNow().AddSeconds(90); return true;
        }
    }
    public void Release(string runId, bool preparationOnly = false) {
        // A preparation-only release leaves a started run held.
        lock (_sync) if (_runId == runId && (!preparationOnly || !_running)) Clear();
    }
    public void Dispose() { _timer.Dispose(); lock (_sync) Clear(); }
}
