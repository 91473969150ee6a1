/*
 * Two xUnit test classes. NetworkProbeTests starts the agent's ClientHub on loopback with a
 * self-signed certificate and issues a network ticket for it. It then runs NetworkProbe against
 * that ticket, checks the returned metrics, and checks that a mismatched pinned thumbprint yields
 * a failed step. RenderPreviewTests finds the built net48 executable and runs it under mono, or
 * under xvfb-run when there is no display, to render a preview PNG. It then checks that file's
 * signature, dimensions and size.
 */
extern alias agent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElbeDex;
using PcCafePcCheck;
using Xunit;

namespace PcCafePcCheck.Tests;

public class NetworkProbeTests
{
    [Fact]
    public async Task MeasuresPingDownloadAndUploadAgainstTheAgentsEndpoint()
    {
        // The agent's (005) seat hub, created as its App creates it, on 127.0.0.1 and a free port.
        var dir = Directory.CreateTempSubdirectory("p004-net-").FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window runs from a day before now to a day after, so small clock
        // differences cannot make it not yet valid or expired.
        using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Round-trips through a PFX export so the hub receives a certificate loaded together with
        // its private key.
        using var certificate = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
        // Binding port 0 lets the OS choose a free port; the listener is stopped so the hub can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var profile = new agent::PcCafeMonitorAgent.AgentProfile(Path.Combine(dir, "agent-profile.json")) { LanPort = port };
        // The log's dispatcher runs each action inline.
        await using var hub = new agent::PcCafeMonitorAgent.ClientHub(profile, new agent::PcCafeMonitorAgent.SeatRegistry(profile), certificate,
            new agent::PcCafeMonitorAgent.AgentLog(action => action(), dir)) { BindAddress = IPAddress.Loopback };
        await hub.StartAsync(CancellationToken.None, false);
        // The ticket as ClientHub.RunPcCheckAsync issues it; the seat carries it to 004 as its own record.
        var issued = agent::PcCafeDiagnostics.PcCheckNetworkEndpoint.Issue($"https://127.0.0.1:{port}", certificate.Thumbprint, serverLabel: "테스트 서버");
        var target = new PcCheckNetworkTarget(issued.BaseUrl, issued.Ticket, issued.CertificateThumbprint, issued.ServerLabel);

        var step = await NetworkProbe.RunAsync("internal-network", target, _ => { }, CancellationToken.None);
        Assert.True(step.Status is "passed" or "warning", step.Message);
        Assert.True(step.Metrics!.Single(m => m.Label == "다운로드").Value > 0);
        Assert.True(step.Metrics!.Single(m => m.Label == "업로드").Value > 0);
        // The responded and unanswered counts together must total 8.
        Assert.Equal(8, step.Metrics!.Single(m => m.Label == "응답").Value + step.Metrics!.Single(m => m.Label == "무응답").Value);

        // A server whose certificate is not the pinned one fails through the probe's error path.
        var refused = await NetworkProbe.RunAsync("internal-network", target with { CertificateThumbprint = new string('0', 40) }, _ => { }, CancellationToken.None);
        // Only the thumbprint differs from the first run, so this failure comes from the
        // certificate pin.
        Assert.Equal("failed", refused.Status);
        Assert.Contains("네트워크 통신 실패", refused.Message);
    }
}

public class RenderPreviewTests
{
    /// <summary>
    /// The net48 exe the solution build made: bin/Debug/net48 beside the project, or, built with
    /// --artifacts-path, bin/PcCafePcCheck/debug_net48 beside this test's own folder.
    /// </summary>
    static string Executable()
    {
        // Walks up from the test's base directory to the folder holding PcCafe.sln; without one,
        // only the artifacts-path candidate remains.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "PcCafe.sln"))) root = root.Parent;
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "..", "..", "PcCafePcCheck", "debug_net48", "PcCafePcCheck.exe"),
            .. root is null ? [] : new[] { Path.Combine(root.FullName, "004_PcCafePcCheck", "bin", "Debug", "net48", "PcCafePcCheck.exe") },
        ];
        // Normalizes the ".." segments and takes the first path that exists; if neither exists,
        // the exception lists both.
        return candidates.Select(Path.GetFullPath).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Build the net48 target first: " + string.Join(", ", candidates));
    }

    [Fact]
    public void RendersThePreviewUnderMono()
    {
        // A Guid keeps the output name unique per run; the finally block deletes the file.
        var output = Path.Combine(Path.GetTempPath(), "pccheck-preview-" + Guid.NewGuid().ToString("N") + ".png");
        int Run(params string[] args)
        {
            // CI's test command starts Xvfb and exports DISPLAY; without one, xvfb-run makes its own.
            var display = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            var start = new ProcessStartInfo(display ? "mono" : "xvfb-run") { UseShellExecute = false };
            // With xvfb-run the command becomes "xvfb-run -a mono <exe> args…", where -a picks a
            // free server number.
            foreach (var arg in (display ? [] : new[] { "-a", "mono" }).Concat([Executable()]).Concat(args)) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Allows up to two minutes and fails the test if the process has not exited by then.
            Assert.True(process.WaitForExit(120_000));
            return process.ExitCode;
        }
        try
        {
            Assert.Equal(0, Run("--render-preview", output, "memory", "1280x720"));
            var png = File.ReadAllBytes(output);
            // The first four bytes are the PNG signature.
            Assert.Equal("\x89PNG", Encoding.Latin1.GetString(png, 0, 4));
            // IHDR: width and height, big-endian, at bytes 16 and 20.
            Assert.Equal(1280, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
            Assert.Equal(720, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
            // The size check rejects a nearly empty image.
            Assert.True(png.Length > 20_000, "a drawn form, not a blank image");
            // The second call, with "cpu" and 800x300, must exit with 2 rather than 0.
            Assert.Equal(2, Run("--render-preview", output, "cpu", "800x300"));
        }
        finally { File.Delete(output); }
    }
}
