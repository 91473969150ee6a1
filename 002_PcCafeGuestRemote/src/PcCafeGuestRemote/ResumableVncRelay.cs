using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using ElbeDex;

namespace PcCafeGuestRemote;

/// <summary>
/// Single-use local VNC host in front of a VNC host reached through the central web socket: one
/// viewer connects to LocalPort with ViewerPassword, whole RFB messages are relayed both ways, and a
/// dropped relay is resumed while the viewer stays connected.
/// </summary>
internal sealed class ResumableVncRelay : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cancellationSource = new();
    private readonly SemaphoreSlim _upstreamWrite = new(1, 1);
    private readonly SemaphoreSlim _viewerWrite = new(1, 1);
    private readonly Uri _relayUri;
    private readonly string _token;
    private readonly string _password;
    private readonly ResumableVncRelayOptions _options;
    private readonly System.Threading.Timer? _lifetime;
    private CentralVncConnection? _upstream;
    private RfbServerInit _init = null!;
    // The viewer's pixel format and encodings, given again to every resumed host.
    private byte[]? _pixelFormat;
    private RfbPixelFormat _format = null!;
    private byte[]? _encodings;
    private DateTime _connectedAt;
    private int _resumes;
    private int _quickFailures;
    private int _disposed;

    private ResumableVncRelay(Uri relayUri, string token, string password, ResumableVncRelayOptions options)
    {
        _relayUri = relayUri;
        _token = token;
        _password = password;
        _options = options;
        // The lifetime ends the session through Dispose, so the upstream is closed before anything is cancelled.
        if (options.Lifetime is TimeSpan lifetime) _lifetime = new System.Threading.Timer(_ => Dispose(), null, lifetime, Timeout.InfiniteTimeSpan);
    }

    public int LocalPort { get; private set; }

    /// <summary>
    /// Fresh per relay; the launcher hands it to the viewer.
    /// </summary>
    public string ViewerPassword { get; } = RemoteSupportProtocol.NewVncPassword();

    public Task Completion { get; private set; } = Task.CompletedTask;

    public static ResumableVncRelay Connect(Uri relayUri, string token, string password, ResumableVncRelayOptions options)
    {
        if (!string.Equals(relayUri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("VNC 중계 주소는 wss 여야 합니다.");
        }
        ResumableVncRelay relay = new(relayUri, token, password, options);
        try
        {
            // Blocks the caller until the host's ServerInit is in, so that a refusal shows before a
            // viewer starts.
            RfbInput upstream = relay.ConnectUpstreamAsync(false, relay._cancellationSource.Token).GetAwaiter().GetResult();
            relay._listener.Start(1);
            relay.LocalPort = ((IPEndPoint)relay._listener.LocalEndpoint).Port;
            relay.Completion = relay.RunAsync(upstream);
            return relay;
        }
        catch
        {
            relay.Dispose();
            throw;
        }
    }

    private async Task<RfbInput> ConnectUpstreamAsync(bool resume, CancellationToken cancellationToken)
    {
        CentralVncConnection upstream = await CentralVncConnection.ConnectAsync(_relayUri,
            resume ? CentralVncConnection.ResumeHeader : CentralVncConnection.TokenHeader, _token, resume,
            cancellationToken).ConfigureAwait(false);
        try
        {
            using CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(_options.HandshakeTimeout);
            RfbInput input = new(upstream.Stream);
            _init = await VncRfbProtocol.ClientHandshakeAsync(input, upstream.Stream, _password, handshake.Token).ConfigureAwait(false);
            if (_pixelFormat is null) _format = RfbPixelFormat.Parse(_pixelFormat = _init.PixelFormat);
            await _upstreamWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _upstream = upstream;
                _connectedAt = DateTime.UtcNow;
                // A resumed host starts from its defaults: it gets the viewer's pixel format and
                // encodings again and a request for the whole screen.
                if (resume)
                    await upstream.Stream.WriteAsync((byte[])[.. VncRfbProtocol.BuildSetPixelFormat(_pixelFormat), .. _encodings ?? [],
                        .. VncRfbProtocol.BuildFramebufferUpdateRequest(false, 0, 0, _init.Width, _init.Height)], cancellationToken).ConfigureAwait(false);
            }
            finally { _upstreamWrite.Release(); }
            return input;
        }
        catch
        {
            await upstream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task RunAsync(RfbInput upstream)
    {
        CancellationToken cancellationToken = _cancellationSource.Token;
        try
        {
            using CancellationTokenSource acceptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            acceptCts.CancelAfter(_options.ViewerAcceptTimeout);
            using TcpClient viewer = await _listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
            viewer.NoDelay = true;
            using NetworkStream viewerStream = viewer.GetStream();
            RfbInput viewerInput = new(viewerStream);
            using (CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                handshake.CancelAfter(_options.HandshakeTimeout);
                bool tight = await VncRfbProtocol.ServerHandshakeAsync(
                    viewerInput, viewerStream, ViewerPassword, handshake.Token, offerTight: true).ConfigureAwait(false);
                await VncRfbProtocol.WriteServerInitAsync(viewerStream,
                    _init with { Tight = tight ? VncRfbProtocol.FilterForViewer(_init.Tight) : null }, handshake.Token).ConfigureAwait(false);
            }
            Task toHost = CopyViewerToHostAsync(viewerInput, viewerStream, cancellationToken);
            Task toViewer = CopyHostToViewerAsync(upstream, viewerStream, cancellationToken);
            // Whichever direction ends first ends the session. The upstream is closed before
            // cancelling, which would abort its socket and leave the central relay waiting for a resume.
            await Task.WhenAny(toHost, toViewer).ConfigureAwait(false);
            await _upstream!.DisposeAsync().ConfigureAwait(false);
            _cancellationSource.Cancel();
            await CentralVncTunnel.IgnoreAsync(toHost).ConfigureAwait(false);
            await CentralVncTunnel.IgnoreAsync(toViewer).ConfigureAwait(false);
        }
        catch (Exception) { }
        finally { Dispose(); }
    }

    private async Task CopyViewerToHostAsync(RfbInput viewer, NetworkStream viewerStream, CancellationToken cancellationToken)
    {
        while (true)
        {
            RfbClientMessage message = await VncRfbProtocol.ReadClientMessageAsync(
                viewer, _options.MaxCutTextBytes, cancellationToken).ConfigureAwait(false);
            byte[] bytes = message.Bytes;
            if (message.Type == VncRfbProtocol.ClientSetPixelFormat)
            {
                _format = RfbPixelFormat.Parse(bytes.AsSpan(4));
                _pixelFormat = bytes[4..];
            }
            else if (message.Type == VncRfbProtocol.ClientSetEncodings)
            {
                // Only encodings whose rectangles the relay can read through, so that it always
                // finds where a host message ends.
                bytes = _encodings = VncRfbProtocol.BuildSetEncodings(
                    VncRfbProtocol.ParseEncodings(bytes).Where(VncRfbProtocol.IsResumableEncoding).ToArray());
            }
            else if (message.Type == VncRfbProtocol.TightExtension && _init.Tight?.HasClientMessage(message.ExtensionCode) != true)
            {
                // The host did not list this message: a file-transfer request gets a failure reply,
                // anything else is dropped.
                if (VncRfbProtocol.IsFileTransferRequest(message.ExtensionCode))
                    await WriteViewerAsync(viewerStream, VncRfbProtocol.BuildFileTransferFailed(
                        "원격 PC가 파일 전송을 지원하지 않습니다."), cancellationToken).ConfigureAwait(false);
                continue;
            }
            await _upstreamWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
            // A message sent into a dropped relay is lost; the resume asks for the whole screen.
            try { await _upstream!.Stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
            finally { _upstreamWrite.Release(); }
        }
    }

    private async Task CopyHostToViewerAsync(RfbInput upstream, NetworkStream viewerStream, CancellationToken cancellationToken)
    {
        while (true)
        {
            byte[] message;
            try { message = await ReadHostMessageAsync(upstream, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or WebSocketException)
            {
                // A deliberate close ends the session; anything else is a dropped relay.
                if (_upstream!.ClosedNormally) return;
                upstream = await ResumeAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }
            await WriteViewerAsync(viewerStream, message, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<byte[]> ReadHostMessageAsync(RfbInput upstream, CancellationToken cancellationToken)
    {
        byte type = await upstream.ReadByteAsync(cancellationToken).ConfigureAwait(false);
        if (type != VncRfbProtocol.ServerFramebufferUpdate)
            return await VncRfbProtocol.ReadServerMessageBodyAsync(upstream, type, _options.MaxCutTextBytes, cancellationToken).ConfigureAwait(false);
        using MemoryStream sink = new();
        sink.WriteByte(type);
        byte[] header = await upstream.ReadBytesAsync(3, cancellationToken).ConfigureAwait(false);
        sink.Write(header);
        // The whole update is read before any of it goes to the viewer, so a drop never leaves the
        // viewer with half a message; a LastRect rectangle ends it early.
        for (int count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1)); count > 0; count--)
            if ((await VncRfbProtocol.ReadRectAsync(upstream, _format, sink, _options.MaxRectBytes, cancellationToken)
                .ConfigureAwait(false)).Encoding == VncRfbProtocol.EncodingLastRect) break;
        return sink.ToArray();
    }

    private async Task<RfbInput> ResumeAsync(CancellationToken cancellationToken)
    {
        await _upstream!.DisposeAsync().ConfigureAwait(false);
        // A relay that drops again soon after connecting is a quick failure; too many in a row, or
        // too many resumes, end the session.
        _quickFailures = DateTime.UtcNow - _connectedAt < _options.QuickFailure ? _quickFailures + 1 : 0;
        if (++_resumes > _options.MaxResumes || _quickFailures >= _options.MaxQuickFailures)
            throw new IOException("VNC 중계가 너무 자주 끊겼습니다.");
        DateTime deadline = DateTime.UtcNow + _options.ResumeWindow;
        for (int attempt = 0; ; attempt++)
        {
            await Task.Delay(_options.RetryDelays[Math.Min(attempt, _options.RetryDelays.Count - 1)], cancellationToken).ConfigureAwait(false);
            // A permanent refusal, or the end of the resume window, ends the session.
            try { return await ConnectUpstreamAsync(true, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (error is not VncResumeRefusedException &&
                !cancellationToken.IsCancellationRequested && DateTime.UtcNow < deadline) { }
        }
    }

    private async Task WriteViewerAsync(NetworkStream viewer, byte[] bytes, CancellationToken cancellationToken)
    {
        await _viewerWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await viewer.WriteAsync(bytes, cancellationToken).ConfigureAwait(false); }
        finally { _viewerWrite.Release(); }
    }

    /// <summary>
    /// Idempotent; RunAsync calls it on every exit path. Disposing the upstream sends the relay its
    /// NormalClosure, so that the session ends there too instead of waiting for a resume.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime?.Dispose();
        _upstream?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _cancellationSource.Cancel();
        _listener.Stop();
        _cancellationSource.Dispose();
    }
}
