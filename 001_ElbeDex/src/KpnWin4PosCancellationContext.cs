/*
 * Tracks cancellation for one signature request under a single lock. RunTransaction binds it once
 * to a client and request through TryBind and marks it finished with Complete. Callers may call
 * TryRequestStop at any time: before binding, the stop is only recorded in the requested flag,
 * which the client polls; after binding, the call goes to the client, which decides whether
 * USERSTOP is sent.
 */
namespace ElbeDex;

/// <summary>서명 요청과 해당 요청 전용 USERSTOP 호출을 묶는 핸들.</summary>
public sealed class KpnWin4PosCancellationContext
{
    private readonly object _sync = new();
    private KpnWin4PosClient? _client;
    private KpnWin4PosTransactionRequest? _request;
    private bool _requested;
    private bool _started;
    private bool _completed;

    internal bool IsCancellationRequested { get { lock(_sync) return _requested; } }

    internal bool IsCompleted { get { lock(_sync) return _completed; } }

    internal KpnWin4PosTransactionRequest? Request { get { lock(_sync) return _request; } }

    internal bool TryBind(KpnWin4PosClient client, KpnWin4PosTransactionRequest request)
    {
        lock(_sync)
        {
            // A context is single-use, so once it is bound or completed any further bind fails,
            // and RunTransaction then returns an invalid-state failure.
            if (_started || _completed)
            {
                return false;
            }

            _started = true;
            _client = client;
            _request = request;
            return true;
        }
    }

    internal void Complete()
    {
        lock(_sync)
        {
            _completed = true;
            _client = null;
        }
    }

    public bool TryRequestStop(Action<string>? trace, out string message)
    {
        KpnWin4PosClient? client;
        lock(_sync)
        {
            if (_completed)
            {
                message = "이 서명 요청은 이미 종료되었습니다.";
                return false;
            }

            _requested = true;
            client = _client;
        }

        // With a bound client, the client decides whether USERSTOP is actually sent; without one,
        // the recorded flag alone stops the request at its next check.
        if (client is not null)
        {
            return client.TryRequestStop(this, trace, out message);
        }

        message = "서명 입력 취소 요청을 접수했습니다.";
        return true;
    }
}
