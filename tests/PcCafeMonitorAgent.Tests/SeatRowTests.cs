using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace PcCafeMonitorAgent.Tests;

public sealed class SeatRowTests
{
    [Fact]
    public async Task SeatRowCarriesTheTelemetryTheSeatSent()
    {
        var dir = Directory.CreateTempSubdirectory("p005-row-").FullName;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var profile = new AgentProfile(Path.Combine(dir, "agent-profile.json")) { ClientKey = "seat-key", LanPort = ((IPEndPoint)listener.LocalEndpoint).Port };
        listener.Stop();
        var registry = new SeatRegistry(profile);
        using var key = RSA.Create(2048);
        using var self = new CertificateRequest("CN=agent", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await using var hub = new ClientHub(profile, registry, X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null),
            new AgentLog(action => action(), dir)) { BindAddress = IPAddress.Loopback };
        await hub.StartAsync(CancellationToken.None, false);
        using var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{profile.LanPort}/seat"), CancellationToken.None);
        foreach (var frame in new object[] { new { type = "hello", key = "seat-key", computerName = "PC-012" }, new { type = "telemetry", seat = new
        {
            hardware = new { cpu = new { usagePercent = 37.5 }, gpu = new { usagePercent = 80 }, ram = new { usagePercent = 61 } },
            temperature = new { cpuC = 55 }, processSummary = new { foregroundProcessName = "LeagueClient" },
        } } })
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        for (var i = 0; i < 100 && registry.Sessions.Values.All(session => session.TelemetryFrames == 0); i++) await Task.Delay(100);
        var row = SeatRow.From(Assert.Single(registry.Sessions.Values));
        Assert.Equal(("012", "PC-012", "127.0.0.1", "온라인"), (row.PcNumber, row.Name, row.Ip, row.State));
        Assert.Equal(("37.5%", "80%", "61%", "55°C", "LeagueClient"), (row.Cpu, row.Gpu, row.Ram, row.Temp, row.Foreground));
    }
}
