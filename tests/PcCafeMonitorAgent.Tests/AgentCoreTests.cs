extern alias client;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ElbeDex;
using PcCafeDiagnostics;
using Xunit;
using Seat = client::PcCafeMonitorClient;

namespace PcCafeMonitorAgent.Tests;

/// <summary>The agent's core as App starts it, without the window, on 127.0.0.1 and free ports.</summary>
public sealed class AgentCoreTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary directory for the profile and logs; DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("p005-").FullName;
    private AgentProfile _profile = null!;
    private SeatRegistry _registry = null!;
    private ClientHub _hub = null!;

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then reads it back; the listener is stopped when
    /// disposed so the hub can bind that port.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Self-signed for one day either side of now; the certificate is reloaded from its exported
    /// PFX bytes, which include the private key.
    /// </summary>
    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=PcCafeMonitorAgent", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// The hub binds to loopback with ClientKey "seat-key" and two fresh ports. Its log runs each
    /// action inline, and the limiter is the default unless a test passes one.
    /// </summary>
    private Task StartAsync(SeatEnrollmentLimiter? limiter = null)
    {
        _profile = new AgentProfile(Path.Combine(_dir, "agent-profile.json"))
        {
            ClientKey = "seat-key", LanPort = FreePort(), DownloadPort = FreePort(), Name = "test-store",
        };
        _registry = new SeatRegistry(_profile);
        _hub = new ClientHub(_profile, _registry, Certificate(), new AgentLog(action => action(), _dir))
        {
            BindAddress = IPAddress.Loopback, Limiter = limiter ?? new SeatEnrollmentLimiter(),
        };
        return _hub.StartAsync(CancellationToken.None, true);
    }

    /// <summary>Connects and says hello as the seat client (006) does; returns the socket and the hub's first answer.</summary>
    private async Task<(ClientWebSocket Socket, JsonDocument? Answer)> SeatAsync(string computerName)
    {
        // The callback accepts the hub's self-signed certificate. The hello has an empty clientId
        // and secret, so the hub treats the connection as a new seat.
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{_profile.LanPort}/seat"), CancellationToken.None);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "hello", key = "seat-key", clientId = "", secret = "", computerName, macAddress = "00-11-22-33-44-55", localIp = "127.0.0.1", version = "1",
        }), WebSocketMessageType.Text, true, CancellationToken.None);
        // The hub's first reply is returned, or null when its first frame is a close.
        return (socket, await ReceiveAsync(socket));
    }

    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket)
    {
        // A single receive into a 1 MiB buffer assumes each hub message arrives as one frame; the
        // 10-second timeout fails the test rather than hanging.
        var buffer = new byte[1 << 20];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return result.MessageType == WebSocketMessageType.Close ? null : JsonDocument.Parse(buffer.AsMemory(0, result.Count));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // _hub is still null when a test failed before StartAsync. An IOException while deleting
        // the directory is ignored.
        if (_hub is not null) await _hub.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task SeatClientConnectsIsWelcomedAndRegistered()
    {
        await StartAsync();
        // 006's own SeatClient (its connection loop through AgentEndpointSelector, hello and welcome),
        // built without its constructor, which makes the WinForms message window.
        var settings = Seat.ClientSettings.Load(Path.Combine(_dir, "client.json"));
        (settings.AgentPort, settings.Key) = (_profile.LanPort, "seat-key");
        // The seat client object is created without running its constructor. Each private field
        // RunAsync needs is then set by reflection to the values a fresh client would use.
        var seat = RuntimeHelpers.GetUninitializedObject(typeof(Seat.SeatClient));
        foreach (var (name, value) in new (string, object)[] { ("_settings", settings), ("_selector", new Seat.AgentEndpointSelector()),
            ("_gate", new SemaphoreSlim(1, 1)), ("_preferred", ""), ("_pcNumber", ""), ("_previousDisconnect", "") })
            typeof(Seat.SeatClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(seat, value);
        using var stop = new CancellationTokenSource();
        var run = (Task)typeof(Seat.SeatClient).GetMethod("RunAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(seat, [stop.Token])!;
        // Polls every 100 ms, up to 10 seconds, until the hub's welcome has stored a secret in the
        // seat's settings.
        for (var i = 0; i < 100 && settings.Secret.Length == 0; i++) await Task.Delay(100);
        // Answering the hub's next frame loads WinForms, which ends the connection here; the enrolment stays.
        var session = Assert.Single(_registry.Sessions.Values);
        // The first seat enrolled gets PC number "001" and keeps the client id the hub issued.
        Assert.Equal((session.ClientId, "001"), (settings.ClientId, session.PcNumber));
        // The profile stores only a hash of the seat's secret, which must match the secret the
        // seat saved.
        Assert.Equal(AgentProfile.Hash(settings.Secret), _profile.FindClient(settings.ClientId)!.SecretHash);
        stop.Cancel();
        // Cancelling ends the run loop; the resulting OperationCanceledException is expected and
        // swallowed.
        try { await run; } catch (OperationCanceledException) { }
    }

    [Fact]
    public async Task EnrolmentPastTheLimitIsRefusedWithTheLimitersReason()
    {
        await StartAsync(new SeatEnrollmentLimiter { PerSourceLimit = 1, ExemptLoopback = false });
        var (first, _) = await SeatAsync("PC-001");
        var (second, answer) = await SeatAsync("PC-002");
        // The refused seat gets no answer, only a close whose description is the limiter's reason;
        // the hub reports one recent refusal with that reason.
        Assert.Null(answer);
        Assert.Equal(SeatEnrollmentLimiter.SourceLimitedReason, second.CloseStatusDescription);
        Assert.Equal((1, SeatEnrollmentLimiter.SourceLimitedReason), _hub.RecentRefusals());
        first.Dispose();
        second.Dispose();
    }

    [Fact]
    public async Task SeatMessageReachesTheSeat()
    {
        await StartAsync();
        var (socket, _) = await SeatAsync("PC-007");
        using (socket)
        {
            await ReceiveAsync(socket); // battery collection control
            // The message is addressed by PC number, "007", which is derived from the seat's name
            // PC-007.
            var (_, delivered) = await _hub.SendMessageAsync("007", "admin", "카운터", "곧 마감합니다", CancellationToken.None);
            using var frame = await ReceiveAsync(socket);
            Assert.True(delivered);
            // Delivery is reported only after the seat's socket got the frame; the body arrives
            // under message.body and the registry keeps one stored message for the seat.
            Assert.Equal("곧 마감합니다", frame!.RootElement.GetProperty("message").GetProperty("body").GetString());
            Assert.Single(_registry.ListMessages("007"));
        }
    }

    [Fact]
    public async Task SeatRowCarriesTheTelemetryTheSeatSent()
    {
        await StartAsync();
        var (socket, _) = await SeatAsync("PC-012");
        using (socket)
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "telemetry", seat = new
            {
                hardware = new { cpu = new { usagePercent = 37.5 }, gpu = new { usagePercent = 80 }, ram = new { usagePercent = 61 } },
                temperature = new { cpuC = 55 }, processSummary = new { foregroundProcessName = "LeagueClient" },
            } }), WebSocketMessageType.Text, true, CancellationToken.None);
            // Waits up to 10 seconds for the hub to count the telemetry frame before the row is
            // built.
            for (var i = 0; i < 100 && _registry.Sessions.Values.All(session => session.TelemetryFrames == 0); i++) await Task.Delay(100);
            var row = SeatRow.From(Assert.Single(_registry.Sessions.Values));
            Assert.Equal(("012", "PC-012", "127.0.0.1", "온라인"), (row.PcNumber, row.Name, row.Ip, row.State));
            // SeatRow formats usage with a % sign, keeping 37.5 but printing 80 and 61 without
            // decimals, the temperature with °C, and the foreground process name unchanged.
            Assert.Equal(("37.5%", "80%", "61%", "55°C", "LeagueClient"), (row.Cpu, row.Gpu, row.Ram, row.Temp, row.Foreground));
        }
    }

    [Fact]
    public async Task PcCheckEndpointIssuesATicketAndServesTheTransfer()
    {
        await StartAsync();
        // Issue returns the base URL and a ticket. A GET with the ticket returns
        // PcCheckNetworkEndpoint.Bytes bytes, a POST of them returns 204, and a GET without the
        // ticket is refused with 403.
        var target = PcCheckNetworkEndpoint.Issue($"https://127.0.0.1:{_profile.LanPort}");
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        using var download = new HttpRequestMessage(HttpMethod.Get, target.BaseUrl);
        download.Headers.Add("X-PcCheck-Ticket", target.Ticket);
        var bytes = await (await http.SendAsync(download)).Content.ReadAsByteArrayAsync();
        Assert.Equal(PcCheckNetworkEndpoint.Bytes, bytes.Length);
        using var upload = new HttpRequestMessage(HttpMethod.Post, target.BaseUrl) { Content = new ByteArrayContent(bytes) };
        upload.Headers.Add("X-PcCheck-Ticket", target.Ticket);
        Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(upload)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(target.BaseUrl)).StatusCode);
    }
}

public sealed class AgentFilesTests
{
    [Fact]
    public void EnterBatRewriteInsertsTheChosenStartLinesOnce()
    {
        // Only the monitor line is switched on, so the existing DOR.GG start line is removed and
        // the managed block, marked by Marker, is added.
        var options = new EnterBatEditor.Options(Dor: false, Gcube: false, FunnyTv: false, Monitor: true, Shader: false);
        var (text, changed) = EnterBatEditor.Rewrite("@echo off\r\nstart E:\\Util\\DOR.GG\\DOR.GG.exe\r\n", options, "D");
        Assert.True(changed);
        Assert.Contains(EnterBatEditor.Marker, text);
        Assert.Contains("E:\\Util\\PcCafeMonitorClient", text);
        Assert.DoesNotContain("DOR.GG.exe", text);
        // Rewriting again replaces the managed lines instead of adding copies.
        Assert.Single(EnterBatEditor.Rewrite(text, options, "D").Text.Split("\r\n"), line => line.Contains("PcCafeMonitorClient"));
    }

    [Fact]
    public void EnterBatRewriteRemovesTheMonitorLineWhenTheOptionIsTurnedOff()
    {
        var on = new EnterBatEditor.Options(Dor: false, Gcube: false, FunnyTv: false, Monitor: true, Shader: false);
        var (text, _) = EnterBatEditor.Rewrite("@echo off\r\n", on, "D");
        Assert.Contains("PcCafeMonitorClient", text);
        // With Monitor turned off, the rewrite drops the monitor line it had added before.
        Assert.DoesNotContain("PcCafeMonitorClient", EnterBatEditor.Rewrite(text, on with { Monitor = false }, "D").Text);
    }

    [Fact]
    public void VtopCatalogueParsesTasksAndGames()
    {
        // In each pipe-separated line, field 0 is the name, field 3 the percent (42.5) and field
        // 12 the universal id (1234).
        using var tasks = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            downloading_list_simple = "Lost Ark|0|0|42.5|2|0|0|0|0|E:\\Games\\LostArk|0|0|1234|0|0|0|0|0|0\r\n"
        }));
        var task = Assert.Single(VtopCatalog.Tasks(tasks.RootElement));
        Assert.Equal(("Lost Ark", 1234, 42.5), (task.Name, task.UniversalId, task.Percent!.Value));
        // A task at 42.5 % counts as a patch in progress.
        Assert.False(VtopCatalog.NoPatchInProgress([task], 0));
        // A line with too few fields makes Tasks throw InvalidDataException rather than skip it.
        Assert.Throws<InvalidDataException>(() => VtopCatalog.Tasks(JsonDocument.Parse("{\"downloading_list_simple\":\"x|1\"}").RootElement));

        // The install metadata lists universal id 1234 with its destination path.
        var dfm = new Dictionary<string, object?>
        {
            ["GameConfiguration.GameList"] = new List<Dictionary<string, object?>> { new() { ["UniversalID"] = 1234L, ["DestinationPath"] = "E:\\Games\\LostArk" } }
        };
        using var system = JsonDocument.Parse("{\"DefaultGamePath\":\"D:\\\\Games\"}");
        // The third field is the universal id. Lost Ark (1234) takes its path from the metadata.
        // PUBG (99) has none, so its relative path is joined to DefaultGamePath: D:\Games +
        // Games\PUBG = D:\Games\Games\PUBG.
        var games = VtopCatalog.Parse("Lost Ark|7|1234|3|100|45000.5|9|Games\\LostArk\nPUBG|8|99|1|5|1.0|0|Games\\PUBG\n", system.RootElement, dfm);
        Assert.Equal(("E:\\Games\\LostArk", true), (games[0].InstallPath, games[0].HasInstallMetadata));
        Assert.Equal(("D:\\Games\\Games\\PUBG", false), (games[1].InstallPath, games[1].HasInstallMetadata));
    }

    [Fact]
    public void ProfileIsCreatedWhenAbsentAndSurvivesSaveAndLoad()
    {
        var dir = Directory.CreateTempSubdirectory("p005-profile-").FullName;
        var path = Path.Combine(dir, "agent-profile.json");
        // A missing profile file yields a new profile that may still create its certificate, with
        // a 43-character client key.
        var created = AgentProfile.LoadFrom(path);
        Assert.True(created.CanCreateCertificate);
        Assert.Equal(43, created.ClientKey.Length);
        // The DPAPI-protected PFX is Windows-only; its stored text is all a load checks for.
        created.CertificatePfxProtected = "protected-pfx";
        // 70000 is above the highest TCP port, 65535; after saving and loading it comes back as
        // DefaultLanPort while the client key is kept.
        created.LanPort = 70000;
        created.Save();
        var loaded = AgentProfile.LoadFrom(path);
        Assert.Equal((created.ClientKey, AgentProfile.DefaultLanPort), (loaded.ClientKey, loaded.LanPort));
        // Once protected PFX text is stored, a loaded profile no longer offers to create a
        // certificate.
        Assert.False(loaded.CanCreateCertificate);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DamagedProfileWithoutBackupStopsInsteadOfMintingANewIdentity()
    {
        var dir = Directory.CreateTempSubdirectory("p005-profile-").FullName;
        // A damaged profile with no backup makes LoadFrom throw InvalidDataException instead of
        // creating a new profile with a new client key.
        File.WriteAllText(Path.Combine(dir, "agent-profile.json"), "{ not json");
        Assert.Throws<InvalidDataException>(() => AgentProfile.LoadFrom(Path.Combine(dir, "agent-profile.json")));
        Directory.Delete(dir, true);
    }
}
