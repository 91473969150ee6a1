/*
 * Keeps a single WebSocket connection to the local server for client-action requests. The
 * connection is opened on demand and reused while it stays open. EnsureConnectedAsync turns the
 * configured endpoints into ws/wss URIs and tries them in order until one connects, using sockets
 * from CreateSocket that send the API token and check the server certificate against a pinned
 * thumbprint. CloseSocketAsync clears the shared _socket field before it shuts the old socket
 * down. Invoke blocks on InvokeAsync for callers that cannot await.
 */
using System.Buffers;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>Maintains the persistent local client-action channel.</summary>
public sealed partial class ClientActionRealtimeClient : IAsyncDisposable
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(1);
    private readonly LocalServerConnectionProfile _profile;
    /// <summary>
    /// Allows one holder at a time; DisposeAsync disposes it after the socket is closed.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    /// <summary>
    /// Holds the current connection between calls; it is null until the first connect and again
    /// after CloseSocketAsync.
    /// </summary>
    private ClientWebSocket? _socket;

    public ClientActionRealtimeClient(LocalServerConnectionProfile profile)
    {
        // The profile is rebuilt with its own endpoint list, so later edits to the caller's list
        // do not change the addresses tried here.
        _profile = new LocalServerConnectionProfile
        {
            Port = profile.Port,
            ApiToken = profile.ApiToken,
            CertificateThumbprint = profile.CertificateThumbprint,
            LocalNetworkOnly = profile.LocalNetworkOnly,
            Endpoints = profile.Endpoints.ToList()
        };
    }

    public ClientActionRealtimeResponse Invoke(ClientActionRealtimeRequest request)
        => InvokeAsync(request).GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        await CloseSocketAsync().ConfigureAwait(false);
        _requestLock.Dispose();
    }

    private async Task<ClientWebSocket> EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        var socket = _socket;
        // An open socket is reused as is; any other state (connecting, closed, aborted) is torn
        // down and a fresh connection is made.
        if (socket is not null && socket.State == WebSocketState.Open) return _socket!;
        await CloseSocketAsync().ConfigureAwait(false);
        var exceptions = new List<Exception>();
        // Endpoints are tried in configuration order, and the first successful handshake wins.
        foreach (var endpoint in BuildWebSocketEndpoints())
        {
            var candidate = CreateSocket();
            try
            {
                // The linked source ends each attempt after six seconds or when the caller
                // cancels, whichever comes first.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectCts.CancelAfter(ConnectTimeout);
                await candidate.ConnectAsync(endpoint, connectCts.Token).ConfigureAwait(false);
                _socket = candidate;
                return candidate;
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
                // A socket that fails to connect cannot be reused, so it is disposed before the
                // next endpoint is tried.
                candidate.Dispose();
            }
        }

        // Only the first failure becomes the inner exception; if no endpoint parsed, there is no
        // inner exception at all.
        throw new InvalidOperationException("실시간 클라이언트 통신 채널에 연결할 수 없습니다. 시도한 엔드포인트: " + string.Join(", ", _profile.Endpoints), exceptions.FirstOrDefault());
    }

    private ClientWebSocket CreateSocket()
    {
        var socket = new ClientWebSocket();
        // The token travels as a header on the upgrade request, so it is checked once per
        // connection.
        socket.Options.SetRequestHeader("X-PcCafe-Token", _profile.ApiToken);
        socket.Options.RemoteCertificateValidationCallback = ValidateServerCertificate;
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        return socket;
    }

    private IEnumerable<Uri> BuildWebSocketEndpoints()
    {
        foreach (var value in _profile.Endpoints)
        {
            // Entries that are not absolute URIs are skipped silently rather than causing an
            // error.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var baseUri)) continue;
            var builder = new UriBuilder(baseUri)
            {
                Scheme = baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
                Path = "ws/client-actions",
                Query = string.Empty
            };
            yield return builder.Uri;
        }
    }

    private async Task CloseSocketAsync()
    {
        var socket = _socket;
        // The field is cleared first, so a later EnsureConnectedAsync never picks up a socket that
        // is being closed.
        _socket = null;
        if (socket is null) return;
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // A graceful close gets at most one second; errors and timeouts are ignored, and
                // the socket is disposed either way.
                using var closeCts = new CancellationTokenSource(CloseTimeout);
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", closeCts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
        finally
        {
            socket.Dispose();
        }
    }

    private static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var payload = new MemoryStream();
        // A message can arrive in several frames, so chunks of up to 16 KB are appended until
        // EndOfMessage, then decoded as UTF-8.
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            // A close frame yields null instead of text.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            payload.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }
        return Encoding.UTF8.GetString(payload.ToArray());
    }

    private bool ValidateServerCertificate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // The certificate is accepted only when a thumbprint is configured and matches. The
        // comparison ignores spaces and case, and the result does not depend on sslPolicyErrors.
        if (certificate is null || string.IsNullOrWhiteSpace(_profile.CertificateThumbprint)) return false;
        string? thumbprint;
        if (certificate is X509Certificate2 typed)
        {
            thumbprint = typed.Thumbprint;
        }
        else
        {
            // A plain X509Certificate is copied into an X509Certificate2 to read its thumbprint,
            // and the copy is disposed afterwards.
            using var copy = new X509Certificate2(certificate);
            thumbprint = copy.Thumbprint;
        }
        return string.Equals(
            thumbprint?.Replace(" ", string.Empty, StringComparison.Ordinal),
            _profile.CertificateThumbprint.Replace(" ", string.Empty, StringComparison.Ordinal),
            StringComparison.OrdinalIgnoreCase);
    }
}
