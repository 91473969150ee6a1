using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace PcCafeMonitorAgent.Tests;

/// <summary>The agent's game commands through CentralLink, against a central stand-in on 127.0.0.1.</summary>
public sealed class CentralLinkGameTests
{
    [Fact]
    public async Task GameCommandsFromAHeartbeatRunThroughThePatchGameReader()
    {
        var dir = Directory.CreateTempSubdirectory("p005-games-").FullName;
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var central = new HttpListener();
        central.Prefixes.Add($"http://127.0.0.1:{port}/");
        central.Start();
        var profile = new AgentProfile(Path.Combine(dir, "agent-profile.json"))
        {
            AgentId = "agent-1", Token = "token", CentralEndpoint = $"http://127.0.0.1:{port}/",
        };
        var registry = new SeatRegistry(profile);
        var log = new AgentLog(action => action(), dir);
        // The hub is created as App creates it but not started: the game commands don't reach it.
        await using var link = new CentralLink(profile, registry, new ClientHub(profile, registry, null!, log), log);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var stopCentral = stop.Token.Register(central.Stop);
        var run = link.RunAsync(stop.Token);
        async Task<HttpListenerContext> Next()
        {
            // A link that fails fails the test instead of leaving the stand-in waiting.
            var next = central.GetContextAsync();
            if (await Task.WhenAny(next, run) == run) await run;
            return await next;
        }

        // The first heartbeat is answered with both commands; the stand-in then collects their results.
        var heartbeat = await Next();
        var body = JsonNode.Parse(heartbeat.Request.InputStream)!;
        Assert.Equal(MachineIdentity.MachineKey(), (string?)body["machineKey"]);
        await Reply(heartbeat, """{"commands":[{"id":"c1","type":"game-list","user":"u","password":"p"},""" +
            """{"id":"c2","type":"game-control","source":"other","gameId":"7","action":"delete","expectedPath":"D:\\Games\\X"}]}""");
        var results = new Dictionary<string, JsonNode>();
        while (results.Count < 2)
        {
            var context = await Next();
            results[context.Request.Url!.AbsolutePath] = JsonNode.Parse(context.Request.InputStream)!;
            await Reply(context, "{}");
        }
        stop.Cancel();
        await run;

        // No Vtop and no ForePatch on this machine: both sources report not installed.
        var list = results["/api/monitor-agent/commands/c1/result"];
        Assert.True((bool)list["ok"]!);
        Assert.Equal("not-installed", (string?)list["data"]!["state"]);
        Assert.Empty(list["data"]!["games"]!.AsArray());
        Assert.Equal("vtop:not-installed,forepatch:not-installed",
            string.Join(",", list["data"]!["sources"]!.AsArray().Select(s => $"{s!["source"]}:{s["state"]}")));
        var control = results["/api/monitor-agent/commands/c2/result"];
        Assert.False((bool)control["ok"]!);
        Assert.Equal("unsupported", (string?)control["data"]!["code"]);
        Directory.Delete(dir, true);
    }

    private static async Task Reply(HttpListenerContext context, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
