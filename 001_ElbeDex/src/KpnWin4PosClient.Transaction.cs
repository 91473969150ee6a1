/*
 * Runs one Win4POS payment-terminal call sequence and turns each way it can end into a
 * KpnWin4PosTransactionResult. RunTransactionCore calls the native wrappers in a fixed order, and
 * Failure and Code turn a return code into a stage-tagged failure message. _operationSync guards
 * _nativeExecuteRunning, so the cancellation check and the start of EXECUTE cannot interleave. The
 * initialized flag ties TERM to a successful INIT, and the finally block runs TERM on every exit
 * after that point.
 */
using System.Globalization;

namespace ElbeDex;

public sealed partial class KpnWin4PosClient
{
    /// <summary>
    /// One Win4POS call sequence under _callSync: connect, clear a transaction left open, make a
    /// transaction id, INIT the command, INPUT every field in order, EXECUTE (the only step USERSTOP
    /// can reach), read the requested OUTPUT keys and TERM. A payment succeeds only with return 0
    /// and an approval number; a request that reads no approval number succeeds on return 0.
    /// </summary>
    private KpnWin4PosTransactionResult RunTransactionCore(
        KpnWin4PosTransactionRequest request,
        string server,
        int port,
        Action<string>? trace,
        string rawRequestSummary,
        KpnWin4PosCancellationContext? cancellationContext)
    {
        // Stays false until INIT succeeds, so a failure at connect, STATUS, MKTRANID or INIT
        // returns without sending TERM.
        var initialized = false;
        try
        {
            if (!EnsureConnectedCore(server, port, trace, out var connectFailure, cancellationContext))
            {
                // A connection that failed because cancellation was requested is reported as a
                // cancellation, not as connect failure code -201.
                return cancellationContext?.IsCancellationRequested == true
                    ? CreateScopedCancellation(rawRequestSummary)
                    : KpnWin4PosTransactionResult.CreateFailure("connect", -201, connectFailure, rawRequestSummary);
            }

            var status = Status();
            trace?.Invoke("STATUS -> " + Code(status));
            if (status != KpnWin4PosReturnCodes.Success)
            {
                // A transaction another caller left open is terminated and given time to reset.
                trace?.Invoke("TERM-STALE -> " + Code(SafeTerm()));
                // Only the pause follows a non-success STATUS; the result of the stale TERM is
                // traced and not checked.
                Thread.Sleep(StatusResetWaitMilliseconds);
            }

            var made = MakeTransactionId(out var transactionId);
            trace?.Invoke("MKTRANID -> " + Code(made) + " " + transactionId);
            if (made != KpnWin4PosReturnCodes.Success || string.IsNullOrWhiteSpace(transactionId))
            {
                // MKTRANID can return success with a blank id; that case is reported with the
                // generic failure code instead of 0.
                var code = made != KpnWin4PosReturnCodes.Success ? made : KpnWin4PosReturnCodes.Failure;
                return Failure("tranid", code, rawRequestSummary);
            }

            var init = Init(transactionId, request.Command);
            trace?.Invoke("INIT " + request.Command + " -> " + Code(init));
            if (init != KpnWin4PosReturnCodes.Success)
            {
                return Failure("init", init, rawRequestSummary);
            }

            initialized = true;
            foreach (var input in request.Inputs)
            {
                var result = Input(input.Key, input.Value);
                if (result != KpnWin4PosReturnCodes.Success)
                {
                    trace?.Invoke("INPUT " + input.Key + " -> " + Code(result));
                    return Failure("input", result, rawRequestSummary);
                }
            }

            // Checking cancellation and setting the flag under the same lock means a cancellation
            // requested before this point returns without starting EXECUTE.
            lock (_operationSync)
            {
                if (cancellationContext?.IsCancellationRequested == true)
                {
                    return CreateScopedCancellation(rawRequestSummary);
                }

                _nativeExecuteRunning = true;
            }

            int execute;
            try
            {
                execute = Execute();
            }
            finally
            {
                // The flag is cleared in finally, so it cannot stay set when Execute throws.
                lock (_operationSync)
                {
                    _nativeExecuteRunning = false;
                }
            }

            trace?.Invoke("EXECUTE -> " + Code(execute));
            var outputs = new Dictionary<string, string>(StringComparer.Ordinal);
            // Keys are deduplicated by ordinal comparison, so keys that differ only in case are
            // each read once.
            foreach (var key in request.OutputKeys.Distinct(StringComparer.Ordinal))
            {
                // A key whose OUTPUT fails or yields an empty value is left out of the dictionary
                // rather than stored as empty.
                if (Output(key, out var value) == KpnWin4PosReturnCodes.Success && !string.IsNullOrEmpty(value))
                {
                    outputs[key] = value;
                }
            }

            // Example: EXECUTE returns 0, but the request asked for an approval number and none
            // came back; the result is a failure with stage "execute" and code 0.
            var needsApproval = request.OutputKeys.Contains(KpnWin4PosOutputKeys.ApprovalNumber, StringComparer.Ordinal);
            if (execute != KpnWin4PosReturnCodes.Success
                || needsApproval && string.IsNullOrWhiteSpace(Get(outputs, KpnWin4PosOutputKeys.ApprovalNumber)))
            {
                return KpnWin4PosTransactionResult.CreateFailure(
                    KpnWin4PosReturnCodes.IsUserCancel(execute) ? "cancelled" : "execute",
                    execute,
                    BuildFailureMessage(execute, outputs),
                    rawRequestSummary,
                    outputs);
            }

            return new KpnWin4PosTransactionResult(
                true,
                execute,
                "done",
                string.Empty,
                outputs,
                rawRequestSummary,
                KpnWin4PosSummary.Build(outputs, new[]
                {
                    new KeyValuePair<string, string>(KpnWin4PosSummary.StageKey, "done"),
                    new KeyValuePair<string, string>(KpnWin4PosSummary.ReturnCodeKey, Code(execute)),
                }));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught and propagates; any other exception becomes an
            // "exception" failure, and TERM still runs in finally.
            trace?.Invoke("ERROR " + ex.Message);
            return KpnWin4PosTransactionResult.CreateFailure(
                "exception",
                KpnWin4PosReturnCodes.Failure,
                "KPN 카드결제 호출 중 오류가 발생했습니다: " + ex.Message,
                rawRequestSummary);
        }
        finally
        {
            // Runs TERM on every exit after INIT, including input failure, cancellation and
            // exceptions.
            if (initialized)
            {
                trace?.Invoke("TERM -> " + Code(SafeTerm()));
            }
        }
    }

    /// <summary>
    /// Builds the message from the code's description followed by the code itself in invariant
    /// form.
    /// </summary>
    private static KpnWin4PosTransactionResult Failure(string stage, int code, string rawRequestSummary) =>
        KpnWin4PosTransactionResult.CreateFailure(
            stage,
            code,
            KpnWin4PosReturnCodes.Describe(code) + " (리턴 " + Code(code) + ")",
            rawRequestSummary);

    /// <summary>
    /// The invariant culture keeps codes such as -201 formatted the same way whatever the thread's
    /// culture or negative sign.
    /// </summary>
    private static string Code(int code) => code.ToString(CultureInfo.InvariantCulture);
}
