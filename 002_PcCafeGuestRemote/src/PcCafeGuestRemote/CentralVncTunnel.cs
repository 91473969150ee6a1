/*
 * Carries VNC traffic over a secure WebSocket relay in two ways. CentralVncConnection exposes the
 * socket as a Stream for in-process readers and writers. CentralVncTunnel opens a loopback TCP
 * port and copies bytes between the first local viewer that connects and the socket. Both connect
 * with a token request header; on failure they read an optional status response header and the
 * HTTP code, and the shared Explain and DescribeFailure helpers turn these into a user-facing
 * message. For resumed connections, ConnectAsync also sorts failures into permanent refusals and
 * retryable errors.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using ElbeDex;

namespace PcCafeGuestRemote;

internal sealed class CentralVncConnection : IVncUpstreamConnection, IAsyncDisposable
{
    /// <summary>
    /// Status header values that end resume attempts for good: ConnectAsync turns them into
    /// VncResumeRefusedException instead of a retryable IOException. They are compared ordinally,
    /// so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> PermanentRefusals = new(StringComparer.Ordinal)
    {
        "resume-invalid", "resume-expired", "resume-limited", "session-expired",
        "consent-required", "forbidden", "access-expired"
    };

    public const string TokenHeader = "X-PcCafe-Vnc-Token";
    public const string ResumeHeader = "X-PcCafe-Vnc-Resume";
    /// <summary>
    /// Owned by this instance and used by both the Stream wrapper and DisposeAsync; disposing it
    /// ends every pending read and write.
    /// </summary>
    private readonly ClientWebSocket _socket;
    /// <summary>
    /// The first DisposeAsync sets this to 1 through Interlocked.Exchange, so later or concurrent
    /// calls return at once.
    /// </summary>
    private int _disposed;

    private CentralVncConnection(ClientWebSocket socket)
    {
        _socket = socket;
        Stream = new SocketStream(this);
    }

    /// <summary>
    /// Adapts the message-based socket to a byte stream: each write sends one complete binary
    /// message, and each read returns whatever one receive yields. Only the async overloads work;
    /// the synchronous Read, Write, Seek and length members throw.
    /// </summary>
    private sealed class SocketStream(CentralVncConnection owner) : Stream
    {
        private CentralVncConnection owner = owner;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                ValueWebSocketReceiveResult received =
                    await owner._socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A close frame ends the stream with 0 and records whether the peer's close status
                // counts as deliberate, so callers can tell a normal end from a restarting or
                // dropped relay.
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    owner.ClosedNormally = IsDeliberateClose(owner._socket.CloseStatus);
                    return 0;
                }
                // Text frames are not part of the byte stream and abort the read.
                if (received.MessageType != WebSocketMessageType.Binary)
                {
                    throw new IOException("VNC 중계에서 예상하지 못한 글 프레임을 받았습니다.");
                }
                // An empty binary frame would otherwise return 0, which Stream readers take as end
                // of stream, so the loop keeps waiting for data; only an empty caller buffer may
                // return 0 here.
                if (received.Count > 0 || buffer.Length == 0) return received.Count;
            }
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            owner._socket.SendAsync(buffer, WebSocketMessageType.Binary, true, cancellationToken);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        /// <summary>
        /// Nothing is buffered, since each write is already sent as a full message, so flushing has
        /// no work to do.
        /// </summary>
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    public Stream Stream { get; }
    /// <summary>
    /// Meaningful only after a read has returned 0 on a close frame; otherwise it stays false.
    /// </summary>
    public bool ClosedNormally { get; private set; }

    /// <summary>
    /// Opens the relay socket with the given header as credential. A caller's cancellation passes
    /// through unchanged. Any other failure, including the 40-second connect timeout, is converted:
    /// without resume into InvalidOperationException carrying the explained message, with resume
    /// into VncResumeRefusedException for permanent refusals or IOException for anything worth
    /// retrying.
    /// </summary>
    public static async Task<CentralVncConnection> ConnectAsync(
        Uri tunnelUri, string headerName, string headerValue, bool resume,
        CancellationToken cancellationToken)
    {
        ClientWebSocket socket = new();
        try
        {
            // Keep-alive pings every 15 s, with a 30 s wait for their reply, let a silently
            // dropped relay be detected instead of leaving reads hanging.
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
            socket.Options.SetRequestHeader(headerName, headerValue);
            // Needed so the status header and HTTP code can be read after a refused handshake.
            socket.Options.CollectHttpResponseDetails = true;
            using CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source adds the shared connect limit while still honoring the caller's
            // token.
            connect.CancelAfter(CentralVncTunnel.ConnectTimeout);
            await socket.ConnectAsync(tunnelUri, connect.Token).ConfigureAwait(false);
            return new CentralVncConnection(socket);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { socket.Dispose(); throw; }
        catch (Exception error)
        {
            // Read before Dispose, because the response details come from this socket instance.
            string status = Status(socket);
            // Zero means no HTTP response arrived at all, for example on a DNS or TCP failure, and
            // is treated as no code.
            HttpStatusCode? http = socket.HttpStatusCode == 0 ? null : socket.HttpStatusCode;
            socket.Dispose();
            string message = CentralVncTunnel.Explain(
                status, http, CentralVncTunnel.DescribeFailure(error));
            if (!resume) throw new InvalidOperationException(message, error);
            // Example: no status header with HTTP 403 is permanent and reports "403"; a status of
            // "tunnel-timeout" is not in the set, so it yields an IOException and the caller may
            // retry.
            bool permanent = PermanentRefusals.Contains(status) ||
                (status.Length == 0 && http is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);
            if (permanent) throw new VncResumeRefusedException(
                status.Length > 0 ? status : ((int)http!.Value).ToString(CultureInfo.InvariantCulture));
            throw new IOException("resume unavailable status=" +
                 (status.Length > 0 ? status : http?.ToString() ?? "none"), error);
        }
    }

    /// <summary>
    /// Only EndpointUnavailable (1001) and codes 1012 and 1013 count as non-deliberate. Every other
    /// status, including a missing one (null), is treated as a normal close.
    /// </summary>
    internal static bool IsDeliberateClose(WebSocketCloseStatus? status) =>
        status is not (WebSocketCloseStatus.EndpointUnavailable
            or >= (WebSocketCloseStatus)1012 and <= (WebSocketCloseStatus)1013);
    /// <summary>
    /// Returns the first value of the relay's status header. It returns empty when there is no
    /// header, no value, or a value longer than 40 characters, so an empty string means "no status"
    /// throughout.
    /// </summary>
    private static string Status(ClientWebSocket socket) =>
        socket.HttpResponseHeaders is not null &&
        socket.HttpResponseHeaders.TryGetValue("X-PcCafe-Vnc-Status", out IEnumerable<string>? values) &&
        (values.FirstOrDefault() ?? string.Empty) is { Length: <= 40 } safe ? safe : string.Empty;

    /// <summary>
    /// Sends a normal close frame without waiting for the peer's reply, giving up after one second;
    /// if that fails, the socket is aborted before disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            // A close frame can only be sent while this side is still able to send.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using CancellationTokenSource close = new(TimeSpan.FromSeconds(1));
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "VNC viewer closed.",
                    close.Token).ConfigureAwait(false);
            }
        }
        catch { _socket.Abort(); }
        _socket.Dispose();
    }
}

/// <summary>
/// Bridges one local VNC viewer to the relay. Connect sets up the socket synchronously, the
/// constructor starts RunAsync at once, and the tunnel serves a single viewer connection before
/// disposing itself.
/// </summary>
internal sealed class CentralVncTunnel : IDisposable
{
    /// <summary>
    /// Shared by both connect paths, including the handshake limit in
    /// CentralVncConnection.ConnectAsync.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(40);
    private readonly TcpListener _listener;
    private readonly ClientWebSocket _socket;
    /// <summary>
    /// Cancelled on shutdown to stop the accept wait and both copy loops.
    /// </summary>
    private readonly CancellationTokenSource _cancellationSource = new();
    private int _disposed;

    private CentralVncTunnel(TcpListener listener, ClientWebSocket socket)
    {
        _listener = listener;
        _socket = socket;
        // Connect binds port 0 so the OS picks a free port; this reads the port actually bound so
        // a viewer can be pointed at it.
        LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Because RunAsync starts here, the tunnel is already waiting for its viewer when Connect
        // returns; Completion finishes only after the tunnel has disposed itself.
        Completion = RunAsync();
    }

    public int LocalPort { get; }

    public Task Completion { get; }

    /// <summary>
    /// Blocks the calling thread until the handshake finishes or 40 seconds pass. Only wss
    /// addresses are accepted, with the scheme checked case-insensitively.
    /// </summary>
    public static CentralVncTunnel Connect(Uri tunnelUri, string tunnelToken)
    {
        if (!string.Equals(tunnelUri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("VNC 중계 주소는 wss 여야 합니다.");
        }
        // Bound to loopback only, so only processes on this machine can reach the tunnel; the
        // backlog of 1 fits the single viewer it accepts.
        TcpListener listener = new(IPAddress.Loopback, 0);
        ClientWebSocket socket = new();
        try
        {
            listener.Start(1);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            socket.Options.SetRequestHeader(CentralVncConnection.TokenHeader, tunnelToken);
            socket.Options.CollectHttpResponseDetails = true;
            using CancellationTokenSource connect = new(ConnectTimeout);
            socket.ConnectAsync(tunnelUri, connect.Token).GetAwaiter().GetResult();
            return new CentralVncTunnel(listener, socket);
        }
        catch (Exception error)
        {
            // On any failure, the listener and socket are released before the explained error is
            // thrown, so nothing stays bound.
            listener.Stop();
            string message = Explain(socket, error);
            socket.Dispose();
            throw new InvalidOperationException(message, error);
        }
    }

    /// <summary>
    /// Uses the same header lookup as CentralVncConnection.Status but without its 40-character cap,
    /// then delegates to the three-argument Explain.
    /// </summary>
    private static string Explain(ClientWebSocket socket, Exception error)
    {
        string status = string.Empty;
        if (socket.HttpResponseHeaders is not null &&
            socket.HttpResponseHeaders.TryGetValue("X-PcCafe-Vnc-Status", out IEnumerable<string>? values))
        {
            status = values.FirstOrDefault() ?? string.Empty;
        }
        return Explain(status, socket.HttpStatusCode, DescribeFailure(error));
    }

    // Include the inner cause so an error report says whether the failure is a
    // refused socket, a trust error, a handshake/timeout problem, and so on.
    internal static string DescribeFailure(Exception error)
    {
        string outer = error.Message;
        string inner = error.GetBaseException().Message;
        return inner.Length != 0 && !outer.Contains(inner, StringComparison.Ordinal)
            ? outer + " (" + inner + ")" : outer;
    }

    /// <summary>
    /// Known status header text takes priority; the HTTP code is used only when the status is empty
    /// or unknown, and the fallback comes last. Example: no status with 429 gives the same message
    /// as "session-limit", while an unknown status with 500 returns the fallback.
    /// </summary>
    internal static string Explain(string status, HttpStatusCode? httpStatus, string fallback)
    {
        string message = status switch
        {
            "tunnel-failed" => "원격 연결 통로를 열지 못했습니다. 모니터링 서버와 좌석 PC의 연결 상태를 확인한 뒤 다시 시도해 주세요.",
            "tunnel-timeout" => "원격 연결 통로를 준비하는 시간이 초과됐습니다. 잠시 후 다시 시도해 주세요.",
            "vnc-unreachable" => "좌석 PC의 원격 화면 포트(12088)에 연결하지 못했습니다. 모니터링 클라이언트의 VNC 준비 상태와 매장 네트워크·방화벽 설정을 확인해 주세요.",
            "tunnel-limit" => "이 매장에서 한 번에 열 수 있는 원격 개수를 넘었습니다. 열려 있는 창을 닫고 다시 시도해 주세요.",
            "seat-not-found" => "그 좌석을 찾지 못했습니다. 좌석이 모니터링 서버에 붙어 있는지 확인해 주세요.",
            "seat-offline" => "모니터링 클라이언트가 연결되어 있지 않습니다. 좌석 PC의 전원과 클라이언트 연결 상태를 확인해 주세요.",
            "agent-offline" => "매장 모니터링 서버가 중앙서버에 붙어 있지 않습니다.",
            "agent-busy" => "모니터링 서버로 가는 요청이 몰려 있습니다. 잠시 뒤 다시 시도해 주세요.",
            "agent-timeout" => "모니터링 서버가 원격 연결 요청에 제때 응답하지 않았습니다. 잠시 후 다시 시도해 주세요.",
            "agent-error" => "모니터링 서버가 원격 연결 요청을 처리하지 못했습니다. 잠시 후 다시 시도해 주세요.",
            "session-limit" => "동시에 열 수 있는 VNC 화면 개수를 넘었습니다.",
            "unsupported" => "이 매장은 VNC 중계를 지원하지 않습니다.",
            _ => string.Empty,
        };
        if (message.Length > 0) return message;
        return httpStatus switch
        {
            HttpStatusCode.Unauthorized => "원격 접속 표가 만료됐습니다. 다시 연결해 주세요.",
            HttpStatusCode.Forbidden => "원격제어 이용약관에 동의한 뒤 사용할 수 있습니다.",
            HttpStatusCode.TooManyRequests => "동시에 열 수 있는 VNC 화면 개수를 넘었습니다.",
            HttpStatusCode.ServiceUnavailable => "이 매장은 VNC 중계를 지원하지 않습니다.",
            HttpStatusCode.BadGateway => "원격 연결 통로를 열지 못했습니다. 모니터링 서버와 좌석 PC의 연결 상태를 확인한 뒤 다시 시도해 주세요.",
            _ => fallback,
        };
    }

    private async Task RunAsync()
    {
        try
        {
            using CancellationTokenSource acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationSource.Token);
            // If no viewer connects within 60 seconds, the tunnel ends; the cancellation is
            // swallowed below and Dispose runs.
            acceptCts.CancelAfter(TimeSpan.FromSeconds(60));
            using TcpClient viewer = await _listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
            // VNC sends many small input and update messages, so Nagle batching is turned off to
            // cut latency.
            viewer.NoDelay = true;
            using NetworkStream viewerStream = viewer.GetStream();
            Task toServer = CopyTcpToWebSocketAsync(viewerStream, _socket, _cancellationSource.Token);
            Task toViewer = CopyWebSocketToTcpAsync(_socket, viewerStream, _cancellationSource.Token);
            // Whichever direction ends first ends the session; cancelling then stops the other
            // copy loop.
            // When the viewer ended first, the close frame goes out before cancelling, which would
            // abort the socket and leave the relay with a dropped connection instead.
            if (await Task.WhenAny(toServer, toViewer).ConfigureAwait(false) == toServer)
                await IgnoreAsync(_socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "VNC viewer closed.",
                    new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token)).ConfigureAwait(false);
            // Stops whichever copy loop is still running; IgnoreAsync then awaits both so their
            // cancellation or I/O exceptions are observed and discarded.
            _cancellationSource.Cancel();
            await IgnoreAsync(toServer).ConfigureAwait(false);
            await IgnoreAsync(toViewer).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally { Dispose(); }
    }

    /// <summary>
    /// Each TCP read becomes one complete binary message of at most 16 KB. A read of 0 means the
    /// viewer closed its side and ends the loop.
    /// </summary>
    private static async Task CopyTcpToWebSocketAsync(
        NetworkStream stream, ClientWebSocket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[16 * 1024];
        while (!cancellationToken.IsCancellationRequested)
        {
            int count = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (count <= 0) return;
            await socket.SendAsync(
                new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary,
                endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes each received fragment as soon as it arrives, without waiting for the end of the
    /// message, since the TCP side is a plain byte stream; a close frame ends the loop.
    /// </summary>
    private static async Task CopyWebSocketToTcpAsync(
        ClientWebSocket socket, NetworkStream stream, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[16 * 1024];
        while (!cancellationToken.IsCancellationRequested)
        {
            WebSocketReceiveResult received = await socket.ReceiveAsync(
                new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close) return;
            if (received.Count > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, received.Count), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Awaits a task only for its completion, discarding any exception, including cancellation.
    /// </summary>
    internal static async Task IgnoreAsync(Task task)
    {
        try { await task.ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Runs only once because of the Interlocked flag, both from RunAsync's finally block and on
    /// direct calls. It cancels first so the copy loops stop, stops the listener to end a pending
    /// accept, then closes the socket with a one-second limit, aborting it on failure.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cancellationSource.Cancel();
        _listener.Stop();
        try
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using CancellationTokenSource close = new(TimeSpan.FromSeconds(1));
                // Blocks synchronously and, unlike CentralVncConnection.DisposeAsync, waits for
                // the peer's close reply.
                _socket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure, "VNC viewer closed.",
                    close.Token).GetAwaiter().GetResult();
            }
        }
        catch { _socket.Abort(); }
        _socket.Dispose();
        _cancellationSource.Dispose();
    }
}
