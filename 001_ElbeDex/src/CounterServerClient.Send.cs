using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Sends one request to the DB server and returns its response whatever its status; the caller
    /// checks the status and disposes the response. See SendAsync for endpoint choice and failures.
    /// </summary>
    private HttpResponseMessage Send(
        Func<HttpClient, HttpResponseMessage> send,
        TimeSpan? requestTimeout = null,
        bool allowAlternateEndpoints = true,
        bool countTransportFailureAsUnhealthy = false)
    {
        // The delegate runs synchronously inside SendAsync, so this never waits on a context.
        return SendAsync(
                (client, _) => Task.FromResult(send(client)),
                requestTimeout,
                CancellationToken.None,
                allowAlternateEndpoints,
                countTransportFailureAsUnhealthy)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Tries the endpoint that last worked, then (with allowAlternateEndpoints) the profile's other
    /// endpoints, skipping those in backoff. Any HTTP response marks its endpoint healthy and is
    /// returned. A failed connection backs its endpoint off; other transport failures (timeouts,
    /// broken responses) only when countTransportFailureAsUnhealthy is set. A data-changing request
    /// that may have reached the server is never sent again to another endpoint.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpClient, CancellationToken, Task<HttpResponseMessage>> send,
        TimeSpan? requestTimeout = null,
        CancellationToken cancellationToken = default,
        bool allowAlternateEndpoints = true,
        bool countTransportFailureAsUnhealthy = false)
    {
        var endpoints = BuildEndpointList();
        if (!allowAlternateEndpoints)
        {
            endpoints = endpoints.Take(1).ToList();
        }

        if (endpoints.Count == 0)
        {
            throw new InvalidOperationException("DB 서버 연결 주소가 설정되어 있지 않습니다.");
        }

        Exception? lastFailure = null;
        foreach (var endpoint in endpoints.Where(IsEndpointReady))
        {
            var previousAttempt = CurrentEndpointSendAttempt.Value;
            var attempt = new EndpointSendAttempt();
            CurrentEndpointSendAttempt.Value = attempt;
            var startedAt = Stopwatch.GetTimestamp();
            try
            {
                var response = await send(CreateHttpClient(endpoint, requestTimeout), cancellationToken).ConfigureAwait(false);
                MarkEndpointSuccess(endpoint);
                _activeEndpoint = endpoint;
                return response;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsTransportFailure(ex))
            {
                lastFailure = ex;
                var connectFailure = IsConnectFailure(ex);
                if (connectFailure || countTransportFailureAsUnhealthy)
                {
                    MarkEndpointFailure(endpoint, startedAt);
                }

                if (attempt.SentUnsafeMethod && !connectFailure)
                {
                    throw;
                }
            }
            finally
            {
                CurrentEndpointSendAttempt.Value = previousAttempt;
            }
        }

        if (lastFailure is not null)
        {
            ExceptionDispatchInfo.Throw(lastFailure);
        }

        var retryDelay = GetShortestEndpointRetryDelay(endpoints);
        throw new HttpRequestException(
            HttpRequestError.ConnectionError,
            $"DB 서버에 연결할 수 없습니다. {Math.Max(1, (int)Math.Ceiling(retryDelay.TotalSeconds))}초 후 다시 시도해 주세요.");
    }

    private static bool IsSafeHttpMethod(HttpMethod method)
        => method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Options || method == HttpMethod.Trace;

    private static bool IsTransportFailure(Exception ex)
        => ex is HttpRequestException or OperationCanceledException or IOException or SocketException;

    /// <summary>
    /// The connection (or its TLS handshake) failed, so no request reached the server.
    /// </summary>
    private static bool IsConnectFailure(Exception ex)
        => ex is SocketException ||
            ex is HttpRequestException
            {
                HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError
            };
}
