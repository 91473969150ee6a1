/*
 * Rate-limits new seat enrollments over a sliding ten-minute window, both per source address group
 * and across the whole store, by keeping queues of admission timestamps read from a replaceable
 * clock. Callers can call Check and then Commit, or call TryAdmit to do both under one lock with a
 * single clock read. All queues are shared and guarded by _sync. Old entries are dropped only when
 * a queue is inspected or a new source is added. Loopback addresses can be left uncounted, and
 * IPv6 addresses are grouped by their /64 prefix.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace PcCafeMonitorAgent;

internal sealed class SeatEnrollmentLimiter
{
    internal const string SourceLimitedReason = "새 좌석 등록 한도 초과(주소별 10분)";
    internal const string StoreLimitedReason = "새 좌석 등록 한도 초과(매장 전체 10분)";
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly object _sync = new();
    /// <summary>
    /// Per-source timestamp queues keyed by SourceKey; a source whose queue is empty stays here
    /// until CommitLocked prunes it when a new source arrives.
    /// </summary>
    private readonly Dictionary<string, Queue<TimeSpan>> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Every counted admission from any source, used for the store-wide limit.
    /// </summary>
    private readonly Queue<TimeSpan> _store = new();

    internal int PerSourceLimit { get; init; } = 30;
    internal int StoreLimit { get; init; } = 400;
    internal bool ExemptLoopback { get; init; } = true;
    /// <summary>
    /// Defaults to milliseconds since system start, which does not follow wall-clock changes; tests
    /// replace it with a controllable value.
    /// </summary>
    internal Func<TimeSpan> Clock { get; init; } = () => TimeSpan.FromMilliseconds(Environment.TickCount64);

    internal string? Check(IPAddress? address)
    {
        if (!Counted(address, out var source))
        {
            return null;
        }

        // The clock is read before the lock is taken, so Check and a later Commit each take their
        // own reading; TryAdmit reads it once for both.
        var cutoff = Clock() - Window;
        lock (_sync)
        {
            return CheckLocked(source, cutoff);
        }
    }

    internal void Commit(IPAddress? address)
    {
        if (!Counted(address, out var source))
        {
            return;
        }

        var now = Clock();
        lock (_sync)
        {
            CommitLocked(source, now);
        }
    }

    internal string? TryAdmit(IPAddress? address)
    {
        if (!Counted(address, out var source))
        {
            return null;
        }

        var now = Clock();
        lock (_sync)
        {
            var reason = CheckLocked(source, now - Window);
            if (reason == null)
            {
                CommitLocked(source, now);
            }

            return reason;
        }
    }

    internal int AdmittedInWindow()
    {
        var cutoff = Clock() - Window;
        lock (_sync)
        {
            Expire(_store, cutoff);
            return _store.Count;
        }
    }

    internal static string SourceKey(IPAddress? address)
    {
        if (address == null)
        {
            return "?";
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return address.ToString();
        }

        var bytes = address.GetAddressBytes();
        // Keeps only the first 8 bytes, so 2001:db8::1 and 2001:db8::2 both give
        // v6:20010db800000000/64.
        return "v6:" + Convert.ToHexString(bytes, 0, 8).ToLower(CultureInfo.InvariantCulture) + "/64";
    }

    private bool Counted(IPAddress? address, out string source)
    {
        if (address != null && address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        source = SourceKey(address);
        return !ExemptLoopback || address == null || !IPAddress.IsLoopback(address);
    }

    private string? CheckLocked(string source, TimeSpan cutoff)
    {
        Expire(_store, cutoff);
        // The store limit is tested first, so its reason wins when both limits are reached; a
        // source with no queue yet faces only this test.
        if (_store.Count >= StoreLimit)
        {
            return StoreLimitedReason;
        }

        if (_sources.TryGetValue(source, out var times))
        {
            Expire(times, cutoff);
            if (times.Count >= PerSourceLimit)
            {
                return SourceLimitedReason;
            }
        }

        return null;
    }

    private void CommitLocked(string source, TimeSpan now)
    {
        if (!_sources.TryGetValue(source, out var times))
        {
            // Once as many sources are tracked as the store limit, sources whose timestamps have
            // all expired are dropped; ToArray lets entries be removed during the loop.
            if (_sources.Count >= StoreLimit)
            {
                var cutoff = now - Window;
                foreach (var entry in _sources.ToArray())
                {
                    Expire(entry.Value, cutoff);
                    if (entry.Value.Count == 0)
                    {
                        _sources.Remove(entry.Key);
                    }
                }
            }

            times = new Queue<TimeSpan>();
            _sources[source] = times;
        }

        times.Enqueue(now);
        _store.Enqueue(now);
    }

    private static void Expire(Queue<TimeSpan> times, TimeSpan cutoff)
    {
        // An entry exactly one Window old is removed, because the comparison includes the cutoff.
        while (times.Count > 0 && times.Peek() <= cutoff)
        {
            times.Dequeue();
        }
    }
}
