/*
 * Races WebSocket connection attempts across agent hosts and their resolved addresses, keeping the
 * first socket that opens and disposing any that open later. Each host waits a delay set by its
 * rank, is resolved within two seconds and filtered, and its addresses are then raced with
 * staggered starts. Addresses still in a failure cooldown are held back and raced only if the
 * first round yields no socket and the caller has not cancelled. Failure reasons go into the
 * caller's list, and Failed and Confirmed let callers change the cooldown table.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace PcCafeMonitorClient;

internal sealed class AgentEndpointSelector
{
    /// <summary>
    /// Maps a host name or address string to the Environment.TickCount64 value at which its
    /// cooldown ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _failedUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Settable so the lookup can be replaced; it defaults to ResolveAsync.
    /// </summary>
    internal Func<string, CancellationToken, Task<IReadOnlyList<IPAddress>>> Resolve { get; set; } = ResolveAsync;
    internal TimeSpan FailureCooldown { get; set; } = TimeSpan.FromSeconds(30);

    public void Failed(string host)
    {
        // An empty host is ignored. With the default 30-second cooldown, a failure at tick 1000
        // blocks the host until tick 31000.
        if (host.Length > 0) _failedUntil[host] = Environment.TickCount64 + (long)FailureCooldown.TotalMilliseconds;
    }

    public void Confirmed(string host) => _failedUntil.TryRemove(host, out _);
    public void Clear() => _failedUntil.Clear();
    /// <summary>
    /// Expired entries are not removed here; ConnectAsync prunes them when it starts.
    /// </summary>
    private bool CoolingDown(string host) => _failedUntil.TryGetValue(host, out var until) && until > Environment.TickCount64;

    public async Task<Result> ConnectAsync(
        IReadOnlyList<string> hosts,
        string preferred,
        IReadOnlyList<(IPAddress local, IPAddress mask)> networks,
        Func<string, CancellationToken, Task<Result>> connect,
        List<string> reasons,
        CancellationToken cancellationToken)
    {
        foreach (var item in _failedUntil)
            if (item.Value <= Environment.TickCount64) _failedUntil.TryRemove(item);
        // Shared by every host's race, so an address reached through two names is dialed only
        // once.
        var attempted = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        // Collects cooling-down addresses for the second round.
        var deferred = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        int Rank(string host) => AgentEndpointSelector.Rank(host, preferred, networks);
        async Task<Result> Attempt(string host, int delay, CancellationToken ct)
        {
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
                // The claim happens after the delay, so a duplicate returns a null socket with an
                // empty reason, which adds nothing to the reasons list.
                if (!attempted.TryAdd(host, 0)) return new(host, null);
                var result = await connect(host, ct).ConfigureAwait(false);
                // A null socket caused by cancellation, such as another attempt winning, does not
                // start a cooldown.
                if (result.Socket == null && !ct.IsCancellationRequested) Failed(host);
                return result;
            }
            catch (OperationCanceledException) { return new(host, null); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Failed(host);
                return new(host, null, ex.Message);
            }
            catch { return new(host, null); }
        }
        async Task<Result> One(string host, CancellationToken ct)
        {
            try
            {
                // Rank 0 starts at once, rank 1 after 100 ms and rank 2 after 250 ms, so preferred
                // and local-subnet hosts get a head start.
                await Task.Delay(Rank(host) switch { 0 => 0, 1 => 100, _ => 250 }, ct).ConfigureAwait(false);
                using var lookup = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // When only this two-second timer fires, the catch below reports a name-lookup
                // timeout instead of an empty reason.
                lookup.CancelAfter(TimeSpan.FromSeconds(2));
                IReadOnlyList<IPAddress> resolved = IPAddress.TryParse(host, out var literal)
                    ? new[] { literal }
                    : await Resolve(host, lookup.Token).ConfigureAwait(false);
                // Maps IPv4-mapped IPv6 addresses back to IPv4 and drops unspecified, broadcast
                // and IPv6 multicast addresses, plus IPv4 addresses whose first byte is 224 or
                // more. The remainder is deduplicated and ordered by rank.
                var addresses = resolved
                    .Select(address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
                    .Where(address => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)
                        && !address.Equals(IPAddress.None) && !address.IsIPv6Multicast
                        && (address.AddressFamily != AddressFamily.InterNetwork || address.GetAddressBytes()[0] < 224))
                    .Select(address => address.ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(Rank)
                    .ToList();
                var immediate = new List<string>();
                foreach (var address in addresses)
                {
                    if (CoolingDown(address)) deferred.TryAdd(address, 0);
                    else immediate.Add(address);
                }
                using var endpoints = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var failures = new List<string>();
                // Attempts start at 0, 150, 300 and 450 ms, and every address after the fourth
                // also waits 450 ms.
                var result = await FinishRaceAsync(immediate.Select((address, index) => Attempt(address, Math.Min(index, 3) * 150, endpoints.Token)).ToList(), endpoints, failures).ConfigureAwait(false);
                // Collected failures are joined with " / ". With no usable addresses a not-found
                // message is returned; if every address was deferred, the reason is empty.
                return result.Socket != null ? result : new(host, null, failures.Count > 0 ? string.Join(" / ", failures) : addresses.Count == 0 ? "주소를 찾지 못했습니다" : "");
            }
            catch (OperationCanceledException) { return new(host, null, ct.IsCancellationRequested ? "" : "이름 조회 시간 초과"); }
            catch (Exception ex) { return new(host, null, ex.Message); }
        }
        using var race = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Host names are trimmed, blank entries are dropped and duplicates are removed
        // case-insensitively before the race.
        var found = await FinishRaceAsync(hosts.Where(host => !string.IsNullOrWhiteSpace(host)).Select(host => host.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(host => One(host, race.Token)).ToList(), race, reasons).ConfigureAwait(false);
        // A cancellation by the caller skips the deferred retry.
        if (found.Socket != null || cancellationToken.IsCancellationRequested) return found;
        using var retry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return await FinishRaceAsync(deferred.Keys
            .OrderBy(Rank)
            .Select((host, index) => Attempt(host, Math.Min(index, 3) * 150, retry.Token))
            .ToList(), retry, reasons).ConfigureAwait(false);
    }

    internal sealed record Result(string Host, System.Net.WebSockets.ClientWebSocket? Socket, string Reason = "");

    /// <summary>
    /// Waits for every task. The first socket wins and cancels the rest, and sockets that finish
    /// later are disposed. Reasons are recorded only while there is no winner.
    /// </summary>
    private static async Task<Result> FinishRaceAsync(List<Task<Result>> tasks, CancellationTokenSource race, List<string> reasons)
    {
        var winner = new Result("", null, "");
        while (tasks.Count > 0)
        {
            var finished = await Task.WhenAny(tasks).ConfigureAwait(false);
            tasks.Remove(finished);
            var result = await finished.ConfigureAwait(false);
            if (result.Socket == null)
            {
                if (winner.Socket == null && result.Reason.Length > 0) reasons.Add($"{result.Host}: {result.Reason}");
                continue;
            }
            // If the race token was already cancelled, for example by the caller, this socket is
            // disposed and an empty result may be returned.
            if (winner.Socket == null && !race.IsCancellationRequested)
            {
                winner = result;
                race.Cancel();
            }
            else result.Socket.Dispose();
        }
        return winner;
    }

    private static int Rank(string host, string preferred, IReadOnlyList<(IPAddress local, IPAddress mask)> networks)
    {
        if (string.Equals(host, preferred, StringComparison.OrdinalIgnoreCase)) return 0;
        if (!IPAddress.TryParse(host, out var remote) || remote.AddressFamily != AddressFamily.InterNetwork) return 2;
        var target = remote.GetAddressBytes();
        foreach (var (local, mask) in networks)
        {
            var localBytes = local.GetAddressBytes();
            var subnet = mask.GetAddressBytes();
            if (localBytes.Length == 4 && subnet.Length == 4
                && Enumerable.Range(0, 4).All(i => (localBytes[i] & subnet[i]) == (target[i] & subnet[i])))
                return 1;
        }
        return 2;
    }

    private static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // Only IPv4 and IPv6 results are kept.
        return addresses.Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6).ToArray();
    }
}
