/*
 * Serializes WebSocket text sends and output closes through a shared SemaphoreSlim, so one
 * operation uses the socket at a time. SendAsync waits for the gate under either token, then runs
 * the write as a separate task that releases the gate when the socket finishes. The caller can
 * stop waiting on request cancellation without cutting the write. A send past its timeout aborts
 * the socket and throws TimeoutException.
 */
using System.Net.WebSockets;

namespace PcCafeNetworking;

static class MonitorFrameWriter
{
    internal static async Task SendAsync(
        WebSocket socket,
        byte[] bytes,
        SemaphoreSlim gate,
        CancellationToken request,
        CancellationToken connection,
        TimeSpan? sendTimeout = null)
    {
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(request, connection);
        await gate.WaitAsync(admission.Token).ConfigureAwait(false);
        // The write task owns the gate until the socket send ends, even if the caller stops
        // waiting, so another sender cannot interleave frames.
        var write = WriteOwnedAsync();
        // Reading Exception marks a faulted write as observed after an abandoned caller has
        // stopped waiting for it.
        _ = write.ContinueWith(
            static task => _ = task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
            TaskScheduler.Default);
        // Request cancellation only ends this wait. Connection cancellation reaches the send
        // through the transport token.
        await write.WaitAsync(request).ConfigureAwait(false);

        async Task WriteOwnedAsync()
        {
            try
            {
                // Tokens may have been cancelled while waiting for the gate. Throwing here still
                // releases the gate through finally.
                request.ThrowIfCancellationRequested();
                connection.ThrowIfCancellationRequested();
                using var transport = CancellationTokenSource.CreateLinkedTokenSource(connection);
                // The timer links to the connection, not the request, so a cancelled request does
                // not cut a frame midway.
                transport.CancelAfter(sendTimeout ?? TimeSpan.FromSeconds(30));
                try
                {
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, transport.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!connection.IsCancellationRequested &&
                                                         transport.IsCancellationRequested)
                {
                    // This runs only when the timer fired and the connection was not cancelled.
                    // The socket is aborted so no later message follows a partial one.
                    socket.Abort();
                    throw new TimeoutException("모니터링 데이터 전송이 30초 안에 끝나지 않았습니다.");
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    internal static async Task CloseOutputAsync(
        WebSocket socket,
        SemaphoreSlim gate,
        WebSocketCloseStatus status,
        string reason,
        CancellationToken connection)
    {
        // The two-second budget covers both waiting for the gate and sending the close frame.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        await gate.WaitAsync(timeout.Token).ConfigureAwait(false);
        try
        {
            await socket.CloseOutputAsync(status, reason, timeout.Token).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }
}
