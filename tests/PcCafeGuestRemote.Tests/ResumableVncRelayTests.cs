/*
 * Runs ResumableVncRelay end to end between a real TCP viewer and a wss RFB host served by Kestrel
 * on 127.0.0.1. The host numbers each accepted connection in _sessions and writes that number as
 * the pixel of every 1x1 update, so the viewer can tell which host connection answered. Each test
 * builds a host, connects a relay with a 20 ms retry delay, and performs the viewer handshake with
 * the relay's own password. The tests then check what the relay filters, how it resumes after a
 * dropped connection, and how it ends a session. The constructor trusts a fresh self-signed
 * loopback certificate, and Dispose removes it, around every test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElbeDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

// The wss tests trust their own certificates in the user's root store, whose cached copy a parallel test could leave stale.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcCafeGuestRemote.Tests;

public sealed class ResumableVncRelayTests : IDisposable
{
    /// <summary>
    /// One pixel format serves both the host's ServerInit and the viewer's rectangle parsing, so
    /// both sides agree on a 4-byte pixel.
    /// </summary>
    private static readonly byte[] PixelFormat32 = [32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0];
    /// <summary>
    /// A single 20 ms retry delay keeps resume tests fast.
    /// </summary>
    private static readonly ResumableVncRelayOptions Quick = new() { RetryDelays = [TimeSpan.FromMilliseconds(20)] };
    private readonly X509Certificate2 _certificate;
    /// <summary>
    /// Holds every SetEncodings list the host received, across all host connections, in arrival
    /// order.
    /// </summary>
    private readonly ConcurrentQueue<int[]> _encodings = new();
    /// <summary>
    /// Continuations run asynchronously so setting the result inside the host's finally does not
    /// run test code on the host's thread.
    /// </summary>
    private readonly TaskCompletionSource<WebSocketCloseStatus?> _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationToken _timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
    /// <summary>
    /// Incremented with Interlocked for each accepted host connection; the first is 1.
    /// </summary>
    private int _sessions;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own certificate in the root
    /// store until Dispose removes it.
    /// </summary>
    public ResumableVncRelayTests()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        _certificate = X509CertificateLoader.LoadPkcs12(
            request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        using X509Store trusted = new(StoreName.Root, StoreLocation.CurrentUser);
        trusted.Open(OpenFlags.ReadWrite);
        trusted.Add(_certificate);
    }

    public void Dispose()
    {
        using X509Store trusted = new(StoreName.Root, StoreLocation.CurrentUser);
        trusted.Open(OpenFlags.ReadWrite);
        trusted.Remove(_certificate);
        _certificate.Dispose();
    }

    // A wss relay on 127.0.0.1 whose every connection is an RFB host (password "hostpass") that answers each
    // update request with one Raw 1x1 rectangle holding the connection's number; with drop, the first
    // connection drops at its second update request; a resume gets resumeRefusal when one is given.
    // The first connection to end gives _closed the close status the relay sent, if any.
    private async Task<WebApplication> Host(bool drop, string? resumeRefusal = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_certificate)));
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async context =>
        {
            // A resume is a request whose ResumeHeader is "ticket". Any other request must carry
            // "ticket" in TokenHeader. Since && binds tighter than ||, the refusal applies to
            // resumes only when resumeRefusal is set.
            bool resume = context.Request.Headers[CentralVncConnection.ResumeHeader] == "ticket";
            if (resume && resumeRefusal is not null || !resume && context.Request.Headers[CentralVncConnection.TokenHeader] != "ticket")
            {
                context.Response.Headers["X-PcCafe-Vnc-Status"] = resumeRefusal ?? "forbidden";
                context.Response.StatusCode = 409;
                return;
            }
            // The session number is taken before the socket is accepted, so the first connection
            // to reach this point is 1.
            int session = Interlocked.Increment(ref _sessions);
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            using Stream stream = WebSocketStream.Create(socket, WebSocketMessageType.Binary);
            var input = new RfbInput(stream);
            int requests = 0;
            // The host offers Tight with password "hostpass". Its ServerInit lists Tight and code
            // 16 as encodings, and the relay is expected to hide 16 from the viewer.
            await VncRfbProtocol.ServerHandshakeAsync(input, stream, "hostpass", default, offerTight: true);
            await VncRfbProtocol.WriteServerInitAsync(stream, new RfbServerInit(2, 1, PixelFormat32, "seat"u8.ToArray(), new([], [],
                [RfbCapability.Create(VncRfbProtocol.EncodingTight, "TGHT", "TIGHT___"), RfbCapability.Create(16, "TRDV", "ZRLE____")])), default);
            try
            {
                while (true)
                {
                    // Client messages longer than 1024 bytes are not accepted by this read.
                    var message = await VncRfbProtocol.ReadClientMessageAsync(input, 1024, default);
                    if (message.Type == VncRfbProtocol.ClientSetEncodings) _encodings.Enqueue(VncRfbProtocol.ParseEncodings(message.Bytes));
                    if (message.Type != VncRfbProtocol.ClientFramebufferUpdateRequest) continue;
                    // Only the first connection drops, at its second update request. Abort closes
                    // the transport without a WebSocket close frame, so the relay sees a dropped
                    // connection.
                    if (drop && session == 1 && ++requests == 2) { context.Abort(); return; }
                    // One update with a single Raw 1x1 rectangle at 0,0; the pixel's first byte is
                    // the session number, the rest zero.
                    byte[] update = [.. VncRfbProtocol.BuildFramebufferUpdateHeader(1),
                        .. VncRfbProtocol.BuildRectHeader(0, 0, 1, 1, VncRfbProtocol.EncodingRaw), (byte)session, 0, 0, 0];
                    await stream.WriteAsync(update);
                }
            }
            finally { _closed.TrySetResult(socket.CloseStatus); }
        });
        await app.StartAsync();
        return app;
    }

    // A viewer on the relay's port, after the handshake with the relay's password and the first update request.
    private async Task<(TcpClient Viewer, RfbInput Input, RfbServerInit Init)> View(ResumableVncRelay relay)
    {
        // The viewer authenticates with relay.ViewerPassword, not the host's password. It then
        // asks for encodings 16 and 0 and a full, non-incremental update of the 2x1 screen.
        TcpClient viewer = new();
        await viewer.ConnectAsync(IPAddress.Loopback, relay.LocalPort);
        var input = new RfbInput(viewer.GetStream());
        var init = await VncRfbProtocol.ClientHandshakeAsync(input, viewer.GetStream(), relay.ViewerPassword, _timeout);
        viewer.GetStream().Write([.. VncRfbProtocol.BuildSetEncodings([16, 0]), .. VncRfbProtocol.BuildFramebufferUpdateRequest(false, 0, 0, 2, 1)]);
        return (viewer, input, init);
    }

    // The pixel of the next update's one rectangle: the number of the host connection that sent it.
    private async Task<byte> Update(RfbInput input)
    {
        // After the message type, three bytes (padding and the 2-byte rectangle count) are
        // skipped, since the host always sends one rectangle.
        Assert.Equal(VncRfbProtocol.ServerFramebufferUpdate, await input.ReadByteAsync(_timeout));
        await input.ReadBytesAsync(3, _timeout);
        using var sink = new MemoryStream();
        await VncRfbProtocol.ReadRectAsync(input, RfbPixelFormat.Parse(PixelFormat32), sink, 1024, _timeout);
        // The sink is read as holding the 12-byte rectangle header followed by the pixel, so index
        // 12 is the pixel's first byte, the host's session number.
        return sink.ToArray()[12];
    }

    /// <summary>
    /// Kestrel reports an https URL, which becomes wss. The relay gets the ticket for the host and
    /// the host's password "hostpass".
    /// </summary>
    private static ResumableVncRelay Connect(WebApplication app, ResumableVncRelayOptions? options = null) =>
        ResumableVncRelay.Connect(new Uri(app.Urls.First().Replace("https", "wss")), "ticket", "hostpass", options ?? Quick);

    [Fact]
    public async Task ViewerGetsTheHostsServerInitAndARectangle()
    {
        await using var app = await Host(drop: false);
        using var relay = Connect(app);
        var (viewer, input, init) = await View(relay);
        Assert.Equal((2, 1, "seat"), (init.Width, init.Height, System.Text.Encoding.ASCII.GetString(init.Name)));
        // The viewer's ServerInit lists only Tight; the relay has removed code 16 from the host's
        // list.
        Assert.Equal([VncRfbProtocol.EncodingTight], init.Tight!.Encodings.Select(c => (int)c.Code));
        Assert.Equal(1, await Update(input));
        // A file-transfer request the host did not list is answered by the relay.
        await viewer.GetStream().WriteAsync(new byte[] { 252, 0, 1, 2, 0, 0, 0, 0, 1, (byte)'/' });
        Assert.Equal(VncRfbProtocol.FtLastRequestFailedReply, await input.ReadUInt32Async(_timeout));
        // Exactly one SetEncodings reached the host, and the viewer's [16, 0] arrived as [0].
        Assert.Equal([0], Assert.Single(_encodings));
        viewer.Dispose();
    }

    [Fact]
    public async Task DroppedRelayResumesAndTheViewerGetsTheNextUpdate()
    {
        await using var app = await Host(drop: true);
        using var relay = Connect(app);
        var (viewer, input, _) = await View(relay);
        // Session 1 answers the first request. The incremental request is session 1's second, so
        // the host aborts. The relay resumes as session 2, which answers with pixel 2.
        Assert.Equal(1, await Update(input));
        viewer.GetStream().Write(VncRfbProtocol.BuildFramebufferUpdateRequest(true, 0, 0, 2, 1));
        Assert.Equal(2, await Update(input));
        // The resumed host connection also received a SetEncodings, so the relay repeats the
        // viewer's encodings after a resume.
        Assert.Equal(2, _encodings.Count);
        viewer.Dispose();
    }

    [Fact]
    public async Task PermanentRefusalOnResumeEndsTheSession()
    {
        // The resume after the drop is refused with "resume-expired". The relay's Completion then
        // ends and the viewer's stream fails instead of waiting.
        await using var app = await Host(drop: true, resumeRefusal: "resume-expired");
        using var relay = Connect(app);
        var (viewer, input, _) = await View(relay);
        Assert.Equal(1, await Update(input));
        viewer.GetStream().Write(VncRfbProtocol.BuildFramebufferUpdateRequest(true, 0, 0, 2, 1));
        await relay.Completion.WaitAsync(_timeout);
        await Assert.ThrowsAnyAsync<IOException>(() => input.ReadByteAsync(_timeout).AsTask());
        viewer.Dispose();
    }

    [Fact]
    public async Task LifetimeEndsALiveSessionWithTheRelaysNormalClose()
    {
        await using var app = await Host(drop: false);
        // A 2-second Lifetime ends a session that is still working. The viewer's read fails, and
        // the host records the relay's NormalClosure rather than a dropped connection.
        using var relay = Connect(app, Quick with { Lifetime = TimeSpan.FromSeconds(2) });
        var (viewer, input, _) = await View(relay);
        Assert.Equal(1, await Update(input));
        await relay.Completion.WaitAsync(_timeout);
        await Assert.ThrowsAnyAsync<IOException>(() => input.ReadByteAsync(_timeout).AsTask());
        Assert.Equal(WebSocketCloseStatus.NormalClosure, await _closed.Task.WaitAsync(_timeout));
        viewer.Dispose();
    }
}
