/*
 * Does the network probe's work: DNS lookup, ICMP ping and timed 8 MiB HTTP transfers to one
 * server, behind an interface that a test handler or double can replace. One HttpClient built in
 * the constructor serves both transfers. Each call has its own time limit, and Dispose releases
 * the client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ElbeDex;

namespace PcCafePcCheck;

internal interface INetworkTransport : IDisposable
{
    Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct);
    Task<long?> PingAsync(IPAddress address, CancellationToken ct);
    Task<double> DownloadAsync(Uri uri, CancellationToken ct);
    Task<double> UploadAsync(Uri uri, CancellationToken ct);
}

internal sealed class NetworkTransport : INetworkTransport
{
    /// <summary>
    /// The download must return exactly this many bytes, and the upload sends this many.
    /// </summary>
    internal const int Bytes = 8 * 1024 * 1024;
    private readonly HttpClient _http;
    internal NetworkTransport(PcCheckNetworkTarget target, HttpMessageHandler? testHandler = null)
    {
        if (testHandler is null)
        {
            // No redirects, no proxy and no decompression, so the counted bytes are the ones the
            // target itself sends.
            var clientHandler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.None
            };
            // When a thumbprint is configured, the callback accepts only a certificate whose hash
            // matches it, ignoring case, colons and spaces; chain errors are not consulted.
            if (target.CertificateThumbprint.Length > 0)
            {
                var expected = target.CertificateThumbprint.Replace(":", "").Replace(" ", "");
                clientHandler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                    certificate is not null && string.Equals(
                        certificate.GetCertHashString(), expected, StringComparison.OrdinalIgnoreCase);
            }
            testHandler = clientHandler;
        }
        // The 20 s client timeout matches the per-transfer limits below.
        _http = new HttpClient(testHandler) { Timeout = TimeSpan.FromSeconds(20) };
        // The ticket header goes on every request.
        _http.DefaultRequestHeaders.Add("X-PcCheck-Ticket", target.Ticket);
    }

    public async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        // Capped at 10 s; WaitAsync enforces the cap even if the resolver doesn't stop.
        return await Dns.GetHostAddressesAsync(host, limit.Token).WaitAsync(limit.Token);
    }

    public async Task<long?> PingAsync(IPAddress address, CancellationToken ct)
    {
        using var ping = new Ping();
        try
        {
            // Sends a 32-byte payload with a 1 s timeout; a non-success status or a PingException
            // yields null, which the probe counts as lost.
            var reply = await ping.SendPingAsync(address, TimeSpan.FromSeconds(1), new byte[32], null, ct);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException) { return null; }
    }

    public async Task<double> DownloadAsync(Uri uri, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        var watch = Stopwatch.StartNew();
        using var download = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        download.EnsureSuccessStatusCode();
        using var stream = await download.Content.ReadAsStreamAsync(limit.Token);
        var buffer = new byte[64 * 1024];
        long total = 0;
        // Reads in 64 KiB chunks and throws as soon as the body exceeds 8 MiB.
        for (int read; (read = await stream.ReadAsync(buffer, limit.Token)) > 0;)
        {
            total += read;
            if (total > Bytes) throw new IOException("측정 응답 크기가 올바르지 않습니다.");
        }
        if (total != Bytes) throw new IOException("다운로드가 중단되었습니다.");
        // Converts to Mbps: 8 MiB in 2 s is 67,108,864 / 2 / 1e6 ≈ 33.55. The 1e-6 floor avoids
        // dividing by zero.
        return total * 8.0 / Math.Max(1e-6, watch.Elapsed.TotalSeconds) / 1e6;
    }

    public async Task<double> UploadAsync(Uri uri, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        // The body is zero-filled. Timing runs until the response is received, so it includes the
        // server's handling.
        using var content = new ByteArrayContent(new byte[Bytes]);
        var watch = Stopwatch.StartNew();
        using var response = await _http.PostAsync(uri, content, limit.Token);
        response.EnsureSuccessStatusCode();
        return Bytes * 8.0 / Math.Max(1e-6, watch.Elapsed.TotalSeconds) / 1e6;
    }

    public void Dispose() => _http.Dispose();
}
