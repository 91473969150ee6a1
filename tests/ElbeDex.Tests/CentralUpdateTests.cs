/*
 * Tests the central-server update download against a loopback HttpListener that stands in for both
 * the central server and its NAS, and also tests manifest signature checks, the single-updater
 * lock and CCTV event storage under a file lock. StartCentral answers each request from a route
 * function and records every path together with the store-token header it carried. This lets tests
 * assert both the order of requests and which hosts received the token. Each listener is disposed
 * by its test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElbeDex;
using Xunit;

public class CentralUpdateTests
{
    // A loopback listener plays the central server and its NAS: each route maps to (status, Location, body).
    private static (CentralServerClient Client, List<string> Seen, HttpListener Listener) StartCentral(
        Func<string, (int Status, string? Location, string Body)> route)
    {
        // Binding to port 0 and stopping at once yields a port that was free a moment ago, which
        // the HttpListener then claims.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        // Serves requests in the background until the listener stops; the GetContextAsync that is
        // waiting when the test disposes the listener fails inside this discarded task.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.PathAndQuery;
                // Locked because the request loop runs on another thread from the asserting test.
                lock (seen) seen.Add(path + " token=" + context.Request.Headers["X-PcCafe-Central-Token"]);
                var (status, location, body) = route(path);
                context.Response.StatusCode = status;
                if (location is not null) context.Response.RedirectLocation = location;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
        var client = new CentralServerClient(new CentralServerConnectionProfile { StoreId = "s1", StoreApiToken = "tok" })
        {
            // Sends every client request to the loopback listener.
            EndpointOverrideForTests = $"http://127.0.0.1:{port}/",
        };
        return (client, seen, listener);
    }

    [Fact]
    public void FailedNasTransferFallsBackToTheCentralCopy()
    {
        // The first request is redirected to the NAS, the NAS fails with 500, and only a request
        // marked source=central returns the package.
        var (client, seen, listener) = StartCentral(path =>
            path.StartsWith("/nas/") ? (500, null, "down")
            : path.Contains("source=central") ? (200, null, "PACKAGE")
            : (302, "/nas/client-1.2.3.zip", ""));
        using var _ = listener;
        // The random parent directory does not exist yet; the download is expected to create it.
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "p.zip");
        var fallback = 0;

        // " Client " becomes "client" in the request path, and the fallback callback fires once,
        // when the NAS attempt fails.
        client.DownloadLatestAppUpdatePackage(" Client ", target, expectedVersion: "1.2.3", centralFallbackStarted: () => fallback++);

        Assert.Equal("PACKAGE", File.ReadAllText(target));
        Assert.Equal(1, fallback);
        // The store token goes to the central routes but is left blank on the redirected NAS
        // request.
        Assert.Equal(
            ["/downloads/client/latest?version=1.2.3 token=tok", "/nas/client-1.2.3.zip token=", "/downloads/client/latest?version=1.2.3&source=central token=tok"],
            seen);
    }

    [Fact]
    public void UnavailablePackageReportsHttp503()
    {
        var (client, _, listener) = StartCentral(_ => (503, null, ""));
        using var __ = listener;

        var error = Assert.Throws<InvalidOperationException>(() =>
            client.DownloadLatestAppUpdatePackage("client", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // The HTTP status appears in the error message.
        Assert.Contains("HTTP 503", error.Message);
    }

    [Fact]
    public void SignatureRejectsUnsignedForeignAndUnknownKeyManifests()
    {
        var manifest = new AppUpdateManifestSnapshot
        {
            AppId = "Client", Version = "1.2.3", PackageSizeBytes = 10, Sha256 = new string('a', 64),
        };

        // With no signature the status is Missing, and an unrecognised key ID gives UnknownKey
        // before any cryptographic check.
        Assert.Equal(AppUpdateSignatureStatus.Missing, AppUpdateSignature.Verify(manifest));
        Assert.Equal(AppUpdateSignatureStatus.UnknownKey, AppUpdateSignature.Verify(manifest with { Signature = "v1.zz.AAAA" }));
        // A known key ID with a bogus signature is not valid, nor is a manifest checked against an
        // app ID that differs from its own.
        Assert.False(AppUpdateSignature.IsValidFor(manifest with { Signature = "v1.pk1.AAAA" }, "client"));
        Assert.False(AppUpdateSignature.IsValidFor(manifest, "cli/ent"));
        // The payload ignores case and padding in the app ID, hash and key ID, so both calls
        // produce the same string.
        Assert.Equal(
            AppUpdateSignature.BuildSigningPayload("client", "1.2.3", "AB", 10, "pk1"),
            AppUpdateSignature.BuildSigningPayload(" Client ", "1.2.3", "ab", 10, "PK1"));
    }

    [Fact]
    public void UpdateLeaseAdmitsOneUpdaterAtATime()
    {
        var lockPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "client.update.lock");

        using (var lease = AppUpdateRunLease.TryAcquire(lockPath, "client", "/opt/client"))
        {
            Assert.NotNull(lease);
            // A second acquire while the first lease is held returns null rather than blocking.
            Assert.Null(AppUpdateRunLease.TryAcquire(lockPath, "client", "/opt/client"));
            Assert.True(AppUpdateRunLease.IsLockFileActive(lockPath));
        }

        // Disposing the lease releases the lock file so the next updater can acquire it.
        Assert.False(AppUpdateRunLease.IsLockFileActive(lockPath));
        using var next = AppUpdateRunLease.TryAcquire(lockPath, "client", "/opt/client");
        Assert.NotNull(next);
    }

    [Fact]
    public void CctvUpsertWhileTheCatalogIsLockedKeepsStoredEvents()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        CctvAlarmEventSnapshot Event(string id) => new(id, "", "", "", "", 1, "", "", 0, "", "", "", "", "", 10, "");
        new CctvEventRepository(root).Upsert(Event("e1"));

        // An exclusive handle makes the second repository's write fail with an IO error.
        using (new FileStream(Path.Combine(root, "events.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => new CctvEventRepository(root).Upsert(Event("e2")));

        // Once the handle is released, the earlier event is still there.
        Assert.True(new CctvEventRepository(root).TryFind("e1", out _));
    }
}
