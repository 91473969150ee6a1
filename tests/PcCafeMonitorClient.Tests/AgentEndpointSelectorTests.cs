/*
 * Tests that AgentEndpointSelector races connection attempts to several hosts and holds back a
 * host that has just failed. LoopbackServer accepts WebSocket upgrades after a set delay, and
 * FreePort picks an unused loopback port. Connect maps each host name to a port and counts the
 * attempts made per host. The selector gets the host list, a preferred host, a connect function
 * and a list that collects failure reasons. The tests then check which host won, whether its
 * socket is open, and how often each host was tried.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Xunit;

namespace PcCafeMonitorClient.Tests;

public class AgentEndpointSelectorTests
{
    /// <summary>A WebSocket server on 127.0.0.1 that accepts after an optional delay.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Port { get; } = FreePort();

        public LoopbackServer(TimeSpan acceptDelay)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // The accept loop runs in the background so the constructor returns at once. Once
            // Dispose closes the listener, GetContextAsync throws and the loop ends. Each request
            // gets its own task, so one delayed accept does not hold up the next request.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(acceptDelay);
                        // Errors are swallowed because the client may have stopped waiting, or the
                        // listener may have closed, before the delay ends.
                        try { await context.AcceptWebSocketAsync(null); } catch (Exception) { }
                    });
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Nothing listens on the returned port once the probe stops, so a connect to it is
        // refused; the cooldown test uses this as its failing host.
        probe.Stop();
        return port;
    }

    // Documentation addresses stand for agents; each is connected to a loopback port instead.
    private static Func<string, CancellationToken, Task<AgentEndpointSelector.Result>> Connect(
        Dictionary<string, int> ports, Dictionary<string, int> attempts) => async (host, ct) =>
    {
        // The lock keeps the counts correct when the selector runs attempts at the same time.
        lock (attempts) attempts[host] = attempts.GetValueOrDefault(host) + 1;
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{ports[host]}/"), ct);
            return new(host, socket);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // A failed attempt returns a result with no socket but with the error text; the
            // cooldown test sees that text as one entry in the reasons list.
            socket.Dispose();
            return new(host, null, ex.Message);
        }
    };

    [Fact]
    public async Task First_answer_wins_the_race()
    {
        using var slow = new LoopbackServer(TimeSpan.FromMilliseconds(800));
        using var fast = new LoopbackServer(TimeSpan.Zero);
        var ports = new Dictionary<string, int> { ["192.0.2.10"] = slow.Port, ["192.0.2.20"] = fast.Port };
        var reasons = new List<string>();

        // The slow host is listed first but waits 800 ms before accepting, while the fast one
        // accepts at once. The fast host must win, and the slow attempt must leave no reason
        // behind.
        var result = await new AgentEndpointSelector().ConnectAsync(new[] { "192.0.2.10", "192.0.2.20" }, "", [],
            Connect(ports, new()), reasons, CancellationToken.None);

        Assert.Equal("192.0.2.20", result.Host);
        Assert.Equal(WebSocketState.Open, result.Socket!.State);
        Assert.Empty(reasons);
        result.Socket.Dispose();
    }

    [Fact]
    public async Task A_failed_address_cools_down_and_is_tried_only_after_the_others()
    {
        using var good = new LoopbackServer(TimeSpan.FromMilliseconds(300));
        var ports = new Dictionary<string, int> { ["192.0.2.10"] = FreePort(), ["192.0.2.20"] = good.Port };
        var attempts = new Dictionary<string, int>();
        var selector = new AgentEndpointSelector();
        var reasons = new List<string>();

        // Nothing listens on the first host's port, so the attempt fails and exactly one reason is
        // recorded.
        var first = await selector.ConnectAsync(new[] { "192.0.2.10" }, "", [], Connect(ports, attempts), reasons, CancellationToken.None);
        Assert.Null(first.Socket);
        Assert.Single(reasons);

        // The first address now answers at once, but while it cools down the slower one is used.
        using var fixedAgent = new LoopbackServer(TimeSpan.Zero);
        ports["192.0.2.10"] = fixedAgent.Port;
        // The failed host is passed as the preferred host and now answers at once. Its attempt
        // count still stays at one: during its cooldown the other host is tried and wins.
        var second = await selector.ConnectAsync(new[] { "192.0.2.10", "192.0.2.20" }, "192.0.2.10", [],
            Connect(ports, attempts), new List<string>(), CancellationToken.None);

        Assert.Equal("192.0.2.20", second.Host);
        Assert.Equal(1, attempts["192.0.2.10"]);
        second.Socket!.Dispose();
    }
}
