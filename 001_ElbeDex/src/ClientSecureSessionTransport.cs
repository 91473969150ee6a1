/*
 * Posts a JSON client session request to the server's api/client-secure-session endpoint over
 * HTTPS and pins the server certificate by thumbprint. The TLS validation callback writes the peer
 * thumbprint and a mismatch flag into locals that RequestAsync reads later. After a successful
 * response, the thumbprint in the body must match the certificate actually presented on the
 * connection. Redirects, proxies and cookies are turned off, and the response body is buffered up
 * to 64 KiB before it is parsed. NormalizeThumbprint makes the expected, peer and echoed values
 * comparable.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;

namespace ElbeDex;

/// <summary>
/// Only Success and Message are required, so a failure can be built with two arguments; the other
/// fields default to empty, and Port defaults to LocalServerDefaults.Port.
/// </summary>
public sealed record ClientSecureSessionResult(
    bool Success,
    string Message,
    string SessionToken = "",
    string PcNumber = "",
    int Port = LocalServerDefaults.Port,
    string CertificateThumbprint = "",
    string ExpiresAtUtc = "",
    string ServerUtcNow = "",
    string ServerLocalNow = "",
    string DeviceCredential = "");

public sealed record ClientDeviceEnrollmentRequest(string PcNumber);

public sealed record ClientDeviceEnrollmentResult(
    string PcNumber,
    string DeviceCredential,
    string CertificateThumbprint);

/// <summary>
/// Requests a client session from the server over HTTPS. The certificate validator
/// records the peer thumbprint and rejects it when it differs from the expected one.
/// Redirects are refused.
/// </summary>
public static class ClientSecureSessionTransport
{
    public static async Task<ClientSecureSessionResult> RequestAsync(
        Uri endpoint,
        ClientSecureSessionRequest request,
        string? expectedThumbprint = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        string? enrollmentToken = null)
    {
        if (endpoint.Scheme != Uri.UriSchemeHttps
            || endpoint.UserInfo.Length > 0
            || endpoint.Query.Length > 0
            || endpoint.Fragment.Length > 0
            || endpoint.AbsolutePath != "/")
        {
            throw new ArgumentException("Client session bootstrap requires an HTTPS server origin.", nameof(endpoint));
        }
        // A null or blank pin becomes empty, and the callback then applies no pin.
        string expected = NormalizeThumbprint(expectedThumbprint);
        // Any credential is refused before connecting unless the pin has the form of a
        // 40-hex-digit SHA-1 thumbprint.
        if ((!string.IsNullOrWhiteSpace(enrollmentToken)
                || !string.IsNullOrWhiteSpace(request.DeviceCredential)
                || !string.IsNullOrWhiteSpace(request.PreviousSessionToken))
            && (expected.Length != 40 || !expected.All(Uri.IsHexDigit)))
        {
            throw new ArgumentException(
                "좌석 기기 인증값은 인증서가 확인된 DB서버에만 전송할 수 있습니다.",
                nameof(expectedThumbprint));
        }
        string peerThumbprint = "";
        bool identityMismatch = false;
        // The caller's token and the timeout (20 seconds by default) share one budget, which
        // covers the whole exchange because HttpClient.Timeout is infinite.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
        cancellationToken = budget.Token;
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                peerThumbprint = NormalizeThumbprint(certificate?.Thumbprint);
                // With no pin, any certificate that has a thumbprint passes; with a pin, only an
                // exact normalized match passes.
                identityMismatch = expected.Length > 0 && peerThumbprint != expected;
                return peerThumbprint.Length > 0 && !identityMismatch;
            },
        };
        using var client = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "api/client-secure-session"))
        {
            Content = JsonContent.Create(request),
        };
        message.Headers.TryAddWithoutValidation(
            "X-PcCafe-Admin-Validation", "server-v1");
        if (!string.IsNullOrWhiteSpace(enrollmentToken))
        {
            message.Headers.Add("X-PcCafe-Token", enrollmentToken.Trim());
        }
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the status is checked before
            // the body is read.
            using var response = await client
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            int status = (int)response.StatusCode;
            // Automatic redirects are off, so a 3xx response reaches this point and is rejected
            // instead of followed.
            if (status >= 300 && status < 400)
            {
                throw new InvalidOperationException("DB서버 세션 요청을 다른 주소로 전환할 수 없습니다.");
            }
            // The buffer limit of 65536 bytes bounds how much of the body is read.
            await response.Content.LoadIntoBufferAsync(65536, cancellationToken)
                .ConfigureAwait(false);
            var result = await response.Content
                .ReadFromJsonAsync<ClientSecureSessionResult>(cancellationToken)
                .ConfigureAwait(false);
            // A failed result prefers the server's message, then the reason phrase, then a fixed
            // text.
            if (!response.IsSuccessStatusCode || result is null)
            {
                return new ClientSecureSessionResult(
                    false,
                    result?.Message ?? response.ReasonPhrase ?? "Client secure session request failed.");
            }
            if (result.Success && !string.IsNullOrWhiteSpace(result.SessionToken))
            {
                // The echo comparison ignores spacing and case, so "ab cd" matches a peer value of
                // "ABCD".
                if (peerThumbprint.Length == 0
                    || NormalizeThumbprint(result.CertificateThumbprint) != peerThumbprint)
                {
                    throw new InvalidOperationException("DB서버의 세션 인증서가 실제 연결한 서버와 일치하지 않습니다.");
                }
                return result with { CertificateThumbprint = peerThumbprint };
            }
            return result;
        }
        catch (HttpRequestException) when (identityMismatch)
        {
            // A pin mismatch makes the handshake fail with HttpRequestException; only that case is
            // rethrown here, and other failures propagate unchanged.
            throw new InvalidOperationException(
                "DB서버 인증서가 변경되어 연결을 거부했습니다. "
                + "서버 교체 여부를 확인한 뒤 관리자가 서버 주소를 다시 저장해 주세요.");
        }
    }

    /// <summary>
    /// Removes spaces, trims and uppercases, so null gives "" and " ab 12 cd " gives "AB12CD".
    /// </summary>
    internal static string NormalizeThumbprint(string? value) =>
        (value ?? "").Replace(" ", "", StringComparison.Ordinal).Trim().ToUpperInvariant();
}
