/*
 * Tests how CounterServerClient uses its list of endpoints: it fails over from a refused
 * connection, it does not replay a POST that already reached a server, and it maps HTTP status
 * codes to session probe states. Each test runs raw TCP servers on loopback so it can script
 * byte-exact replies or drop a connection after reading the request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElbeDex;
using Xunit;

public sealed class CounterServerClientSendTests
{
    // A one-shot loopback HTTP server: answers each connection with the given reply (null: closes
    // the connection after reading the request, as a server that dies mid-request) and counts hits.
    private sealed class LoopbackServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Hits;
        public string LastRequestLine = string.Empty;
        public LoopbackServer(string? reply)
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Disposing the socket at the end of each loop closes the connection, which
                    // the reply's Connection: close header also announces.
                    using var socket = await _listener.AcceptTcpClientAsync();
                    var stream = socket.GetStream();
                    var buffer = new byte[8192];
                    // Only one read is taken, so only the request line from the first chunk is
                    // recorded.
                    var read = await stream.ReadAsync(buffer);
                    Interlocked.Increment(ref Hits);
                    LastRequestLine = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0];
                    // With no reply, the server closes after reading, so the client sees a failure
                    // after its request went out.
                    if (reply is not null)
                    {
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                    }
                }
            });
        }
        public string Endpoint => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// An explicit Content-Length lets the client read the body without waiting for the socket to
    /// close.
    /// </summary>
    private static string Json(int status, string body) =>
        $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}";

    private static CounterServerClient Client(params string[] endpoints) => new(new LocalServerConnectionProfile
    {
        ApiToken = "token",
        Endpoints = endpoints.ToList(),
        RequirePublicEndpointAddresses = false
    });

    /// <summary>
    /// The port is released again before use, so connecting to it is refused.
    /// </summary>
    private static string DeadEndpoint()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public void Request_fails_over_from_a_refused_endpoint_and_reads_the_answer()
    {
        using var live = new LoopbackServer(Json(200, "{\"serverTimeUtc\":\"2026-01-02T03:04:05Z\",\"timeZoneId\":\"Asia/Seoul\"}"));
        var client = Client(DeadEndpoint(), live.Endpoint);

        client.LoadRemoteControlServer();

        // The refused endpoint received nothing, so the single hit shows the request moved on to
        // the live server.
        Assert.Equal(1, live.Hits);
        Assert.StartsWith("GET /api/remote-control/server", live.LastRequestLine);
    }

    [Fact]
    public void Post_that_reached_a_failing_server_is_not_replayed_but_a_get_is()
    {
        using var dying = new LoopbackServer(null);
        using var live = new LoopbackServer(Json(200, "{\"requestedCount\":0,\"sentCount\":0,\"targets\":[]}"));
        var client = Client(dying.Endpoint, live.Endpoint);

        // The POST reached the dying server and must surface the error without being sent to the
        // live server.
        Assert.ThrowsAny<HttpRequestException>(() => client.WakeSeats(new WakeSeatRequest([])));
        Assert.Equal((1, 0), (dying.Hits, live.Hits));

        // A GET to the same two endpoints is retried and reaches the live server.
        client.LoadRemoteControlServer();
        Assert.Equal(1, live.Hits);
    }

    [Fact]
    public void Session_probe_reports_rejected_for_401_and_unhealthy_for_500()
    {
        using var unauthorized = new LoopbackServer(Json(401, "{}"));
        // 401 means the session was rejected, while 500 means the server is unhealthy.
        Assert.Equal(ClientSessionProbeState.Rejected, Client(unauthorized.Endpoint).ProbeClientSession().State);

        using var broken = new LoopbackServer(Json(500, "{}"));
        Assert.Equal(ClientSessionProbeState.Unhealthy, Client(broken.Endpoint).ProbeClientSession().State);
    }
}
