using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElbeDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace PcCafeGuestRemote.Tests;

public class GuestRemoteTests
{
    // A relay on 127.0.0.1 that answers each binary frame with the same bytes plus one, then closes;
    // a close frame that comes first is handed to closed.
    private static async Task<(WebApplication App, int Port)> Relay(X509Certificate2? certificate = null, string? refusal = null, int status = 409,
        TaskCompletionSource<WebSocketCloseStatus?>? closed = null)
    {
        // Port 0 lets the OS pick a free port. The real port is read back from app.Urls once the
        // app has started, and logging is cleared to keep test output quiet.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // With a certificate the listener serves HTTPS, so clients must use wss; without one it is
        // plain ws.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => { if (certificate is not null) l.UseHttps(certificate); }));
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async context =>
        {
            // A forced refusal, or a TokenHeader value other than "ticket", is answered with the
            // status header and status code (409 unless given) and never becomes a WebSocket.
            if (refusal is not null || context.Request.Headers[CentralVncConnection.TokenHeader] != "ticket")
            {
                context.Response.Headers["X-PcCafe-Vnc-Status"] = refusal ?? "forbidden";
                context.Response.StatusCode = status;
                return;
            }
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            // Only one receive of up to 64 bytes is made, so the relay echoes just the first frame
            // before closing with NormalClosure "done".
            byte[] buffer = new byte[64];
            var received = await socket.ReceiveAsync(buffer, default);
            // A close frame arriving before any data means the client ended the session; its
            // status goes to closed, when given.
            if (received.MessageType == WebSocketMessageType.Close) { closed?.SetResult(received.CloseStatus); return; }
            await socket.SendAsync(buffer.Take(received.Count).Select(b => (byte)(b + 1)).ToArray(), WebSocketMessageType.Binary, true, default);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", default);
        });
        await app.StartAsync();
        return (app, new Uri(app.Urls.First()).Port);
    }

    [Fact]
    public async Task ConnectionCarriesBytesBothWaysAndSeesTheDeliberateClose()
    {
        var (app, port) = await Relay();
        await using var connection = await CentralVncConnection.ConnectAsync(
            new Uri($"ws://127.0.0.1:{port}/vnc"), CentralVncConnection.TokenHeader, "ticket", false, default);
        await connection.Stream.WriteAsync(new byte[] { 1, 2, 3 });
        byte[] answer = new byte[8];
        // The relay adds one to each byte, so writing 1,2,3 reads back 2,3,4 as a single 3-byte
        // read.
        Assert.Equal(3, await connection.Stream.ReadAsync(answer));
        Assert.Equal(new byte[] { 2, 3, 4 }, answer[..3]);
        // The read after the relay's close returns 0 as end of stream, and ClosedNormally shows
        // the close was the relay's deliberate NormalClosure.
        Assert.Equal(0, await connection.Stream.ReadAsync(answer));
        Assert.True(connection.ClosedNormally);
        await app.DisposeAsync();
    }

    [Fact]
    public async Task RefusalGivesTheRelayStatusMessage()
    {
        var (app, port) = await Relay(refusal: "seat-offline");
        // The "seat-offline" status from the refusal header becomes an InvalidOperationException
        // whose message starts with a fixed user-facing text for that status.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CentralVncConnection.ConnectAsync(
            new Uri($"ws://127.0.0.1:{port}/vnc"), CentralVncConnection.TokenHeader, "ticket", false, default));
        Assert.StartsWith("모니터링 클라이언트가 연결되어 있지 않습니다.", error.Message);
        await app.DisposeAsync();
    }

    [Fact]
    public async Task ResumeRefusalIsPermanentOnlyForFinalStatuses()
    {
        var (expired, expiredPort) = await Relay(refusal: "resume-expired");
        var (busy, busyPort) = await Relay(refusal: "agent-busy", status: 503);
        // The exception type is checked by name, and its message is the raw status
        // "resume-expired" from the relay's header.
        var refused = await Record.ExceptionAsync(() => CentralVncConnection.ConnectAsync(
            new Uri($"ws://127.0.0.1:{expiredPort}/"), CentralVncConnection.ResumeHeader, "r", true, default));
        Assert.Equal("VncResumeRefusedException", refused?.GetType().Name);
        Assert.Equal("resume-expired", refused!.Message);
        // "agent-busy" with 503 surfaces as an IOException rather than the permanent resume
        // refusal.
        await Assert.ThrowsAsync<IOException>(() => CentralVncConnection.ConnectAsync(
            new Uri($"ws://127.0.0.1:{busyPort}/"), CentralVncConnection.ResumeHeader, "r", true, default));
        await expired.DisposeAsync();
        await busy.DisposeAsync();
    }

    [Fact]
    public void TunnelRefusesPlainWs() =>
        Assert.Throws<InvalidOperationException>(() => CentralVncTunnel.Connect(new Uri("ws://127.0.0.1:1/vnc"), "ticket"));

    [Fact]
    public async Task TunnelBridgesItsLoopbackPortOverWss()
    {
        using RSA key = RSA.Create(2048);
        // The IP subject alternative name lets TLS name validation match 127.0.0.1. Putting the
        // certificate in the CurrentUser root store makes the client trust it, and the finally
        // removes it again.
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(
            request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        using X509Store trusted = new(StoreName.Root, StoreLocation.CurrentUser);
        trusted.Open(OpenFlags.ReadWrite);
        trusted.Add(certificate);
        try
        {
            var closed = new TaskCompletionSource<WebSocketCloseStatus?>();
            var (app, port) = await Relay(certificate, closed: closed);
            using CentralVncTunnel tunnel = CentralVncTunnel.Connect(new Uri($"wss://127.0.0.1:{port}/vnc"), "ticket");
            using TcpClient viewer = new();
            // The tunnel listens on its own loopback port and relays what the viewer writes over
            // wss; 7,8 comes back as 8,9.
            await viewer.ConnectAsync(IPAddress.Loopback, tunnel.LocalPort);
            await viewer.GetStream().WriteAsync(new byte[] { 7, 8 });
            byte[] answer = new byte[2];
            await viewer.GetStream().ReadExactlyAsync(answer);
            Assert.Equal(new byte[] { 8, 9 }, answer);
            // After the relay closes, the tunnel's Completion finishes; the wait is capped at 10
            // seconds.
            await tunnel.Completion.WaitAsync(TimeSpan.FromSeconds(10));
            // The viewer closes first: the relay gets the tunnel's close frame, not a dropped connection.
            using CentralVncTunnel second = CentralVncTunnel.Connect(new Uri($"wss://127.0.0.1:{port}/vnc"), "ticket");
            // The viewer connects and is disposed at once without sending, so the relay's first
            // frame is the tunnel's close. closed then gets NormalClosure.
            using (TcpClient closing = new()) await closing.ConnectAsync(IPAddress.Loopback, second.LocalPort);
            Assert.Equal(WebSocketCloseStatus.NormalClosure, await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await app.DisposeAsync();
        }
        finally { trusted.Remove(certificate); }
    }

    [Fact]
    public void RdpFileHoldsTheSettingsLines()
    {
        // With a 1920x1080 screen and a 1920x1040 working area, the 1280x800 window is centred in
        // the working area. (1920-1280)/2 = 320 and (1040-800)/2 = 120 give winposstr
        // 320,120,1600,920.
        string file = CrmRdpFile.Build("pc1.local", 3389, new CrmRemotePreferences(),
            new Rectangle(0, 0, 1920, 1080), new Rectangle(0, 0, 1920, 1040));
        // Every setting line ends in CRLF, including the last.
        Assert.Equal(string.Join("\r\n",
            "full address:s:pc1.local:3389", "screen mode id:i:1", "use multimon:i:0", "smart sizing:i:1",
            "session bpp:i:32", "redirectclipboard:i:1", "audiomode:i:0", "keyboardhook:i:2",
            "audiocapturemode:i:0", "redirectprinters:i:0", "drivestoredirect:s:", "prompt for credentials:i:0",
            "authentication level:i:2", "enablecredsspsupport:i:1", "autoreconnection enabled:i:1",
            "winposstr:s:0,1,320,120,1600,920", "desktopwidth:i:1280", "desktopheight:i:800") + "\r\n", file);
    }

    [Fact]
    public void RdpFileRefusesAHostWithALineBreak() =>
        Assert.Throws<ArgumentException>(() => CrmRdpFile.Build("pc1\r\nconnection type:i:3", 3389,
            new CrmRemotePreferences(), new Rectangle(0, 0, 1920, 1080), new Rectangle(0, 0, 1920, 1040)));

    [Theory]
    [InlineData("pccafe-guest-remote://connect?relay=x", true, GuestRemoteLaunchKind.Guest)]
    [InlineData("pccafe-guest-remote://VNC/", true, GuestRemoteLaunchKind.MonitorVnc)]
    [InlineData("pccafe-guest-remote://crm", true, GuestRemoteLaunchKind.Crm)]
    [InlineData("pccafe-crm-remote://crm", true, GuestRemoteLaunchKind.Crm)]
    [InlineData("pccafe-crm-remote://vnc", false, GuestRemoteLaunchKind.Crm)]
    [InlineData("https://connect", false, GuestRemoteLaunchKind.Guest)]
    public void LinksRouteByScheme(string link, bool known, GuestRemoteLaunchKind kind)
    {
        // Each row checks both the return value and the kind written to out, including what out
        // holds when the link is not recognised. The host match ignores case, as "VNC/" shows, and
        // the crm-only scheme rejects "vnc".
        Assert.Equal(known, GuestRemoteLaunchRouting.TryGetKind(new Uri(link), out var routed));
        Assert.Equal(kind, routed);
    }
}
