/*
 * Opens a WebSocket tunnel to a DB server and exposes it as a loopback TCP port for a local VNC
 * viewer. TryStart checks the seat or kiosk path, then tries each distinct endpoint in order until
 * one connects. The connected session is registered under a random id in a shared dictionary. Each
 * session accepts one viewer, copies bytes both ways until either side ends, then disposes itself.
 * A continuation on its Completion task drops it from the dictionary, and Stop removes and
 * disposes it on request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace ElbeDex;

public static class VncRemoteControlTunnelController
{
    /// <summary>
    /// A session stays here from a successful TryStart until its Completion continuation or Stop
    /// removes it, whichever comes first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VncTunnelSession> ActiveSessions =
        new(StringComparer.Ordinal);

    public static VncRemoteControlTunnelStartResult TryStart(
        IEnumerable<string> endpoints,
        LocalServerConnectionProfile profile,
        string pcNumber,
        string tunnelPath)
    {
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        var normalizedTunnelPath = (tunnelPath ?? string.Empty).Trim();
        // Only paths under /ws/seats/ or /ws/kiosks/ are accepted, compared case-insensitively.
        if (string.IsNullOrWhiteSpace(normalizedPcNumber)
            || string.IsNullOrWhiteSpace(normalizedTunnelPath)
            || (!normalizedTunnelPath.StartsWith("/ws/seats/", StringComparison.OrdinalIgnoreCase)
                && !normalizedTunnelPath.StartsWith("/ws/kiosks/", StringComparison.OrdinalIgnoreCase)))
        {
            return Failure("DB 서버 VNC 터널 정보가 올바르지 않습니다.");
        }

        // Entries that don't parse as absolute URIs after trimming are dropped, and duplicates
        // that differ only in case collapse to the first one.
        var normalizedEndpoints = (endpoints ?? Array.Empty<string>())
            .Where(endpoint => Uri.TryCreate((endpoint ?? string.Empty).Trim(), UriKind.Absolute, out _))
            .Select(endpoint => endpoint.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        static VncRemoteControlTunnelStartResult Failure(string message)
        {
            // Failure results carry an empty session id and port 0.
            return new VncRemoteControlTunnelStartResult(
                false,
                string.Empty,
                IPAddress.Loopback.ToString(),
                0,
                message);
        }

        if (normalizedEndpoints.Count == 0)
        {
            return Failure("연결할 DB 서버 주소가 없습니다.");
        }

        var failures = new List<string>();
        foreach (var endpoint in normalizedEndpoints)
        {
            VncTunnelSession? session = null;
            try
            {
                session = VncTunnelSession.Connect(endpoint, normalizedTunnelPath, profile.ApiToken, profile.CertificateThumbprint);
                // If the id is already present, the new session is disposed and the next endpoint
                // is tried.
                if (!ActiveSessions.TryAdd(session.SessionId, session))
                {
                    session.Dispose();
                    continue;
                }

                // RunAsync already started in the constructor, so this cleanup is attached after
                // registration. TryRemove returns false when Stop has already removed and disposed
                // the session.
                session.Completion.ContinueWith(_ =>
                {
                    if (ActiveSessions.TryRemove(session.SessionId, out var staleSession))
                    {
                        staleSession.Dispose();
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                return new VncRemoteControlTunnelStartResult(
                    true,
                    session.SessionId,
                    IPAddress.Loopback.ToString(),
                    session.LocalPort,
                    "DB 서버 암호화 VNC 터널이 준비되었습니다.");
            }
            catch (Exception exception)
            {
                session?.Dispose();
                failures.Add(endpoint + ": " + exception.Message);
            }
        }

        return Failure("DB 서버 VNC 터널을 열지 못했습니다. " + string.Join(" | ", failures.Take(3)));
    }

    public static void Stop(string? sessionId)
    {
        var normalizedSessionId = (sessionId ?? string.Empty).Trim();
        // Unknown or already-removed ids are ignored, so calling Stop twice does nothing the
        // second time.
        if (!string.IsNullOrWhiteSpace(normalizedSessionId)
            && ActiveSessions.TryRemove(normalizedSessionId, out var session))
        {
            session.Dispose();
        }
    }

    private sealed class VncTunnelSession : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ClientWebSocket _socket;
        private readonly CancellationTokenSource _cancellationSource = new();
        /// <summary>
        /// Holds 0 until Dispose first runs, then 1. Interlocked.Exchange on it makes the body of
        /// Dispose run once, even when RunAsync, the continuation and Stop all call it.
        /// </summary>
        private int _disposed;

        private VncTunnelSession(TcpListener listener, ClientWebSocket socket)
        {
            _listener = listener;
            _socket = socket;
            SessionId = Guid.NewGuid().ToString("N");
            LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Must follow the assignment of _listener, because RunAsync runs synchronously up to
            // its first await and already uses the listener and the cancellation source.
            Completion = RunAsync();
        }

        public string SessionId { get; }
        public int LocalPort { get; }
        public Task Completion { get; }

        public static VncTunnelSession Connect(
            string endpoint,
            string tunnelPath,
            string apiToken,
            string certificateThumbprint)
        {
            // Port 0 lets the OS pick a free port, which is read back through LocalEndpoint.
            // Binding to loopback means only local processes can connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var socket = new ClientWebSocket();
            try
            {
                listener.Start(backlog: 1);
                socket.Options.SetRequestHeader("X-PcCafe-Token", apiToken ?? string.Empty);
                var expectedThumbprint = (certificateThumbprint ?? string.Empty)
                    .Replace(" ", string.Empty, StringComparison.Ordinal);
                // Whether the server certificate is accepted is left to
                // CounterServerClient.ValidateServerCertificate, given the thumbprint with its
                // spaces removed.
                socket.Options.RemoteCertificateValidationCallback =
                    (_, certificate, _, errors) => CounterServerClient.ValidateServerCertificate(
                        certificate,
                        expectedThumbprint,
                        errors);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);

                var tunnelUri = BuildSocketUri(endpoint, tunnelPath);
                using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Blocks the caller until the handshake finishes or 10 seconds pass; on timeout
                // the token cancels and the catch below cleans up.
                socket.ConnectAsync(tunnelUri, timeoutSource.Token).GetAwaiter().GetResult();
                return new VncTunnelSession(listener, socket);
            }
            catch
            {
                // The listener and socket are released here because no session exists yet to own
                // them.
                listener.Stop();
                socket.Dispose();
                throw;
            }
        }

        private async Task RunAsync()
        {
            try
            {
                using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationSource.Token);
                // The viewer must connect within 45 seconds; otherwise the accept is cancelled and
                // the session ends through the finally block. Only one viewer is ever accepted.
                acceptCts.CancelAfter(TimeSpan.FromSeconds(45));
                using var viewerClient = await _listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
                viewerClient.NoDelay = true;
                using var viewerStream = viewerClient.GetStream();

                var toServer = CopyTcpToWebSocketAsync(viewerStream, _socket, _cancellationSource.Token);
                var toViewer = CopyWebSocketToTcpAsync(_socket, viewerStream, _cancellationSource.Token);
                // When either direction finishes, the other is cancelled and then awaited, so its
                // cancellation, IO and WebSocket errors are swallowed. Any other error reaches the
                // general catch.
                await Task.WhenAny(toServer, toViewer).ConfigureAwait(false);
                _cancellationSource.Cancel();
                await IgnoreCompletionAsync(toServer).ConfigureAwait(false);
                await IgnoreCompletionAsync(toViewer).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs however the session ends. Completion finishes after this, which fires the
                // removal continuation.
                Dispose();
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _cancellationSource.Cancel();
            _listener.Stop();
            try
            {
                // A close handshake is tried only while the socket can still send one, limited to
                // one second. If it fails or times out, the socket is aborted instead.
                if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var closeSource = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "VNC viewer closed.", closeSource.Token)
                        .GetAwaiter()
                        .GetResult();
                }
            }
            catch
            {
                _socket.Abort();
            }
            _socket.Dispose();
            _cancellationSource.Dispose();
        }

        private static async Task CopyTcpToWebSocketAsync(
            NetworkStream stream,
            WebSocket socket,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[64 * 1024];
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // A read of 0 means the viewer closed its side. Each chunk read, up to 64 KiB, is
                // sent as one complete binary message.
                var bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (bytesRead <= 0)
                {
                    return;
                }

                await socket.SendAsync(
                        buffer.AsMemory(0, bytesRead),
                        WebSocketMessageType.Binary,
                        endOfMessage: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private static async Task CopyWebSocketToTcpAsync(
            WebSocket socket,
            NetworkStream stream,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[64 * 1024];
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // Messages larger than the buffer arrive over several receives. Each piece is
                // written at once, since the TCP side is a plain byte stream.
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                if (result.MessageType != WebSocketMessageType.Binary)
                {
                    // IgnoreCompletionAsync does not swallow this, so it lands in RunAsync's
                    // general catch.
                    throw new InvalidDataException("The DB server returned a non-binary VNC tunnel message.");
                }

                if (result.Count > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private static async Task IgnoreCompletionAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
            }
            catch (WebSocketException)
            {
            }
        }

        private static Uri BuildSocketUri(string endpoint, string tunnelPath)
        {
            var serverUri = new Uri(endpoint, UriKind.Absolute);
            var builder = new UriBuilder(new Uri(serverUri, tunnelPath));
            builder.Scheme = serverUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            return builder.Uri;
        }
    }
}
