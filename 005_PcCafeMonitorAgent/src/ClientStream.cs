using System;
using System.Threading.Tasks;

namespace PcCafeMonitorAgent;

/// <summary>
/// 클라이언트 WebSocket 연결과 스트림 종료 신호를 보관하는 클래스이다.
/// </summary>
internal sealed class ClientStream : IDisposable
{
    public ClientStream(System.Net.WebSockets.WebSocket socket)
    {
        Socket = socket;
        // RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
        // Dispose, so releasing the stream never executes a waiter's continuation on the disposing
        // thread.
        Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// 클라이언트 WebSocket.
    /// </summary>
    public System.Net.WebSockets.WebSocket Socket { get; }

    /// <summary>
    /// 스트림 종료 통지용 TaskCompletionSource.
    /// </summary>
    public TaskCompletionSource Completion { get; }

    /// <summary>
    /// 종료 신호를 설정한다.
    /// </summary>
    public void Dispose()
    {
        // TrySetResult makes repeated Dispose calls harmless; only the first completes the signal,
        // and the socket itself is left open.
        Completion.TrySetResult();
    }
}
