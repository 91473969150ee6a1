/*
 * Wraps the Win4POS native card-payment DLL. KpnWin4PosTextEncoding turns strings into
 * NUL-terminated CP949 byte arrays and back. KpnWin4PosClient loads the DLL with NativeLibrary,
 * binds its exports to StdCall delegates and exposes each export as a method that loads the DLL on
 * demand. GetShared hands out one client per DLL path, and BeginCall/EndCall count live calls so a
 * replaced client is freed only after its last call. RunTransaction allows one transaction per
 * process, serialises native work through _callSync, and publishes the active request under
 * _operationSync so a context can send USERSTOP only while its own Execute runs.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ElbeDex;

public static class KpnWin4PosTextEncoding
{
    /// <summary>Win4POS는 한글(EUC-KR, CP949) 문자열을 주고받는다.</summary>
    public static Encoding Encoding => KoreanEncoding;

    /// <summary>
    /// Encodes with CP949 (or the fallback) and leaves one extra zero byte at the end, because the
    /// native exports take C strings; a null value becomes a lone terminator.
    /// </summary>
    public static byte[] ToCString(string value)
    {
        var bytes = KoreanEncoding.GetBytes(value ?? string.Empty);
        var buffer = new byte[bytes.Length + 1]; // 끝은 널문자(NUL)
        Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
        return buffer;
    }

    /// <summary>
    /// Reads up to the first zero byte, or the whole array if there is none, then trims NULs, line
    /// breaks and spaces from both ends; e.g. bytes 'A','B',' ',0,'X' give "AB".
    /// </summary>
    public static string FromBuffer(byte[] buffer)
    {
        var terminatorIndex = Array.IndexOf(buffer, (byte)0);
        var length = terminatorIndex >= 0 ? terminatorIndex : buffer.Length;
        return KoreanEncoding.GetString(buffer, 0, length).Trim('\0', '\r', '\n', ' ');
    }

    private static readonly Encoding KoreanEncoding = CreateKoreanEncoding();

    /// <summary>
    /// Registers the code-pages provider so that code page 949 can be resolved on .NET Core; if
    /// registration or lookup throws, strings fall back to Encoding.Default.
    /// </summary>
    private static Encoding CreateKoreanEncoding()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(949);
        }
        catch
        {
            return Encoding.Default;
        }
    }
}

/// <summary>
/// KPN Win4POS DLL(Win4POSDll.dll)을 P/Invoke(StdCall)으로 호출하는 카드결제 클라이언트.
/// </summary>
public sealed partial class KpnWin4PosClient
{
    /// <summary>
    /// Byte sizes of the buffers allocated for native out-parameters; Output and GetNotifyMessage
    /// pass their full length to the DLL.
    /// </summary>
    private const int TransactionIdBufferLength = 64;
    private const int OutputBufferLength = 1024;
    private const int NotifyBufferLength = 512;
    /// <summary>
    /// After a launch, EnsureConnectedCore polls every 500 ms for up to 20 s, which is at most
    /// about 40 Check calls.
    /// </summary>
    private const int ConnectWaitMilliseconds = 20000;
    private const int ConnectPollMilliseconds = 500;
    private const int StatusResetWaitMilliseconds = 1500;

    /// <summary>
    /// SharedSync guards _shared and every change to _activeCalls, so GetShared's busy test and
    /// EndCall's unload decision see the same count.
    /// </summary>
    private static readonly object SharedSync = new();
    private static KpnWin4PosClient? _shared;
    /// <summary>
    /// A 0/1 flag claimed with Interlocked.CompareExchange in RunTransaction; because it is static,
    /// two client instances still cannot run transactions at the same time.
    /// </summary>
    private static int _isTransactionRunning;
    /// <summary>
    /// _activeRequest, _activeCancellationContext and _nativeExecuteRunning change together under
    /// _operationSync; TryRequestStop compares them with a context to decide whether USERSTOP may
    /// go out.
    /// </summary>
    private KpnWin4PosTransactionRequest? _activeRequest;
    private KpnWin4PosCancellationContext? _activeCancellationContext;
    private bool _nativeExecuteRunning;
    private int _activeCalls;
    /// <summary>
    /// Set when GetShared replaces this client; a caller still holding the old instance frees its
    /// DLL from EndCall once its call count returns to zero.
    /// </summary>
    private bool _retired;
    private nint _libraryHandle;
    private ServerDelegate? _check;
    private ServerDelegate? _create;
    private VoidDelegate? _destroy;
    private VoidDelegate? _status;
    private BufferDelegate? _makeTransactionId;
    private InitDelegate? _init;
    private VoidDelegate? _term;
    private InputDelegate? _input;
    private VoidDelegate? _execute;
    private OutputDelegate? _output;
    private VoidDelegate? _userStop;
    private BufferDelegate? _getNotifyMessage;
    /// <summary>
    /// _sync guards the library handle and delegates, and _callSync serialises connection and
    /// transaction work. _operationSync is separate so that a stop request can read the
    /// active-transaction fields while _callSync is held by a running Execute.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _callSync = new();
    private readonly object _operationSync = new();

    private KpnWin4PosClient(string dllPath)
    {
        DllPath = dllPath;
    }

    public string DllPath { get; }

    /// <summary>DLL 핸들은 전역으로 공유한다.</summary>
    public static KpnWin4PosClient GetShared(string dllPath)
    {
        // Paths are normalised to full form and compared case-insensitively, so relative and
        // absolute spellings of one file reuse the same client.
        var full = Path.GetFullPath(dllPath);
        lock (SharedSync)
        {
            if (_shared is not null
                && string.Equals(_shared.DllPath, full, StringComparison.OrdinalIgnoreCase))
            {
                return _shared;
            }

            KpnWin4PosClient? old = null;
            if (_shared is not null)
            {
                // In this branch the requested path is ignored, and the caller receives the client
                // for the previous DLL path.
                if (IsTransactionRunning || _shared._activeCalls > 0)
                {
                    // 진행 중인 호출이 있으면 기존 공유 핸들을 유지해 현재 호출이 끊기지 않게 한다.
                    return _shared;
                }

                _shared._retired = true;
                old = _shared;
            }

            // The new client starts unloaded and loads its DLL on the first EnsureLoaded; the old
            // client's DLL is freed while SharedSync is still held.
            _shared = new KpnWin4PosClient(full);
            old?.Unload();
            return _shared;
        }
    }

    public static KpnWin4PosClient? TryGetShared()
    {
        lock (SharedSync)
        {
            return _shared;
        }
    }

    private void BeginCall()
    {
        lock (SharedSync)
        {
            _activeCalls++;
        }
    }

    private void EndCall()
    {
        lock (SharedSync)
        {
            // A retired client's DLL is freed here when its last call ends, still under
            // SharedSync.
            _activeCalls--;
            if (_activeCalls == 0 && _retired)
            {
                Unload();
            }
        }
    }

    public bool IsLoaded => _libraryHandle != nint.Zero;

    public static bool IsTransactionRunning => Volatile.Read(ref _isTransactionRunning) != 0;

    /// <summary>
    /// Loads once under _sync. It checks that the file exists and matches the process architecture,
    /// loads the DLL, then resolves all twelve exports; if any export is missing, the handle is
    /// freed and the exception rethrown, so a half-bound library is never kept.
    /// </summary>
    public void EnsureLoaded()
    {
        lock (_sync)
        {
            if (_libraryHandle != nint.Zero)
            {
                return;
            }

            if (!File.Exists(DllPath))
            {
                throw new FileNotFoundException("Win4POSDll 을 찾을 수 없습니다.", DllPath);
            }

            if (!KpnWin4PosModuleLocator.IsDllArchitectureCompatible(DllPath, out var architectureMessage))
            {
                throw new BadImageFormatException(architectureMessage, DllPath);
            }

            var handle = NativeLibrary.Load(DllPath);
            try
            {
                _check = GetExport<ServerDelegate>(handle, "FDK_WIN4POS_Check");
                _create = GetExport<ServerDelegate>(handle, "FDK_WIN4POS_Create");
                _destroy = GetExport<VoidDelegate>(handle, "FDK_WIN4POS_Destroy");
                _status = GetExport<VoidDelegate>(handle, "FDK_WIN4POS_Status");
                _makeTransactionId = GetExport<BufferDelegate>(handle, "FDK_WIN4POS_MkTranId");
                _init = GetExport<InitDelegate>(handle, "FDK_WIN4POS_Init");
                _term = GetExport<VoidDelegate>(handle, "FDK_WIN4POS_Term");
                _input = GetExport<InputDelegate>(handle, "FDK_WIN4POS_Input");
                _execute = GetExport<VoidDelegate>(handle, "FDK_WIN4POS_Execute");
                _output = GetExport<OutputDelegate>(handle, "FDK_WIN4POS_Output");
                _userStop = GetExport<VoidDelegate>(handle, "FDK_WIN4POS_UserStop");
                _getNotifyMessage = GetExport<BufferDelegate>(handle, "FDK_WIN4POS_GetNotifyMsg");
            }
            catch
            {
                NativeLibrary.Free(handle);
                throw;
            }

            // The handle is stored only after every export resolved, so a non-zero handle means
            // all delegates are set.
            _libraryHandle = handle;
        }
    }

    /// <summary>
    /// Frees the library and clears every delegate, so the next wrapper call reloads through
    /// EnsureLoaded; when nothing is loaded it returns at once.
    /// </summary>
    public void Unload()
    {
        lock (_sync)
        {
            if (_libraryHandle == nint.Zero)
            {
                return;
            }

            try
            {
                NativeLibrary.Free(_libraryHandle);
            }
            catch
            {
                // 해제 실패는 무시
            }

            _libraryHandle = nint.Zero;
            _check = null;
            _create = null;
            _destroy = null;
            _status = null;
            _makeTransactionId = null;
            _init = null;
            _term = null;
            _input = null;
            _execute = null;
            _output = null;
            _userStop = null;
            _getNotifyMessage = null;
        }
    }

    /// <summary>
    /// Each wrapper calls EnsureLoaded and then the delegate; the port is sent as invariant-culture
    /// decimal text, e.g. 9100 becomes the bytes of "9100" plus a NUL.
    /// </summary>
    public int Check(string server, int port)
    {
        EnsureLoaded();
        return _check!(KpnWin4PosTextEncoding.ToCString(server), KpnWin4PosTextEncoding.ToCString(port.ToString(CultureInfo.InvariantCulture)));
    }

    public int Create(string server, int port)
    {
        EnsureLoaded();
        return _create!(KpnWin4PosTextEncoding.ToCString(server), KpnWin4PosTextEncoding.ToCString(port.ToString(CultureInfo.InvariantCulture)));
    }

    public int Destroy()
    {
        EnsureLoaded();
        return _destroy!();
    }

    public int Status()
    {
        EnsureLoaded();
        return _status!();
    }

    public int MakeTransactionId(out string transactionId)
    {
        EnsureLoaded();
        var buffer = new byte[TransactionIdBufferLength];
        var result = _makeTransactionId!(buffer, 50);
        transactionId = KpnWin4PosTextEncoding.FromBuffer(buffer);
        return result;
    }

    public int Init(string transactionId, string command)
    {
        EnsureLoaded();
        return _init!(
            KpnWin4PosTextEncoding.ToCString(transactionId),
            KpnWin4PosTextEncoding.ToCString(command),
            KpnWin4PosTextEncoding.ToCString("FDK"));
    }

    public int Input(string key, string value)
    {
        EnsureLoaded();
        return _input!(KpnWin4PosTextEncoding.ToCString(key), KpnWin4PosTextEncoding.ToCString(value));
    }

    public int Execute()
    {
        EnsureLoaded();
        return _execute!();
    }

    /// <summary>
    /// On a non-zero result the buffer is discarded and value is empty, so callers should test the
    /// code before trusting value.
    /// </summary>
    public int Output(string key, out string value)
    {
        EnsureLoaded();
        var buffer = new byte[OutputBufferLength];
        var result = _output!(KpnWin4PosTextEncoding.ToCString(key), buffer, buffer.Length);
        value = result == 0 ? KpnWin4PosTextEncoding.FromBuffer(buffer) : string.Empty;
        return result;
    }

    public int Term()
    {
        EnsureLoaded();
        return _term!();
    }

    public int UserStop()
    {
        EnsureLoaded();
        return _userStop!();
    }

    /// <summary>
    /// Unlike Output, the message is decoded whatever the return code is.
    /// </summary>
    public int GetNotifyMessage(out string message)
    {
        EnsureLoaded();
        var buffer = new byte[NotifyBufferLength];
        var result = _getNotifyMessage!(buffer, buffer.Length);
        message = KpnWin4PosTextEncoding.FromBuffer(buffer);
        return result;
    }

    /// <summary>Win4POS에 접속할 수 있는 상태인지 보장한다(Check → Create → Win4POS.exe 실행 후 폴링).</summary>
    public bool EnsureConnected(string server, int port, Action<string>? trace, out string failureMessage)
    {
        // Counts as a live call so GetShared won't swap the DLL mid-call, and takes _callSync so
        // it never overlaps a running transaction's native calls.
        BeginCall();
        try
        {
            lock (_callSync)
            {
                return EnsureConnectedCore(server, port, trace, out failureMessage);
            }
        }
        finally
        {
            EndCall();
        }
    }

    /// <summary>
    /// Tries Check, then Create, then starts Win4POS.exe with argument SKIP if no Win4POS process
    /// is running, then polls Check until ConnectWaitMilliseconds pass. The cancellation flag is
    /// tested before each step and on every poll, so a recorded stop ends the wait with a
    /// cancellation message and sends no USERSTOP.
    /// </summary>
    private bool EnsureConnectedCore(string server, int port, Action<string>? trace, out string failureMessage, KpnWin4PosCancellationContext? cancellationContext = null)
    {
        if (cancellationContext?.IsCancellationRequested == true)
        {
            failureMessage = "서명 입력 요청이 취소되었습니다.";
            return false;
        }

        var check = Check(server, port);
        trace?.Invoke($"CHECK {server}:{port.ToString(CultureInfo.InvariantCulture)} -> {check.ToString(CultureInfo.InvariantCulture)}");
        if (KpnWin4PosReturnCodes.IsConnectSuccess(check))
        {
            failureMessage = string.Empty;
            return true;
        }

        // The -400 code returns at once; it does not try Create or a launch.
        if (check == -400)
        {
            failureMessage = "Win4POS 접속에 관리자 권한이 필요합니다(-400). Win4POS 설치 폴더 권한을 확인해 주세요.";
            return false;
        }

        if (cancellationContext?.IsCancellationRequested == true)
        {
            failureMessage = "서명 입력 요청이 취소되었습니다.";
            return false;
        }

        var create = Create(server, port);
        trace?.Invoke("CREATE -> " + create.ToString(CultureInfo.InvariantCulture));
        if (KpnWin4PosReturnCodes.IsConnectSuccess(create))
        {
            failureMessage = string.Empty;
            return true;
        }

        // Reached only when Create also failed; with no executable found there is nothing to start
        // or wait for.
        var exePath = KpnWin4PosModuleLocator.ResolveExecutablePath(DllPath);
        if (string.IsNullOrWhiteSpace(exePath))
        {
            failureMessage = "Win4POS 가 실행되어 있지 않고 Win4POS.exe 도 찾지 못했습니다. KPN Win4POS 설치(POS 인증) 후 다시 시도해 주세요.";
            return false;
        }

        // A Win4POS process that is already running is not started again, but the code still
        // polls, which gives a slow-starting instance up to 20 s.
        if (!IsProcessRunning())
        {
            if (cancellationContext?.IsCancellationRequested == true)
            {
                failureMessage = "서명 입력 요청이 취소되었습니다.";
                return false;
            }

            try
            {
                var startInfo = new ProcessStartInfo(exePath, "SKIP")
                {
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                    UseShellExecute = true
                };
                // The Process object is used only for the traced id and is disposed at once, while
                // the launched program keeps running; a null result from Start is logged as pid=0.
                using var process = Process.Start(startInfo);
                trace?.Invoke(@"LAUNCH " + exePath + @" pid=" + (process?.Id ?? 0).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                trace?.Invoke(@"LAUNCH-ERROR " + ex.Message);
                failureMessage = "Win4POS.exe 실행에 실패했습니다: " + ex.Message;
                return false;
            }
        }

        // Each pass sleeps before checking, so the first poll comes 500 ms after launch; the last
        // Check code is kept for the timeout message.
        var deadline = DateTime.UtcNow.AddMilliseconds(ConnectWaitMilliseconds);
        while (DateTime.UtcNow < deadline)
        {
            if (cancellationContext?.IsCancellationRequested == true)
            {
                failureMessage = "서명 입력 요청이 취소되었습니다.";
                return false;
            }

            Thread.Sleep(ConnectPollMilliseconds);
            check = Check(server, port);
            if (KpnWin4PosReturnCodes.IsConnectSuccess(check))
            {
                trace?.Invoke("CHECK-AFTER-LAUNCH -> " + check.ToString(CultureInfo.InvariantCulture));
                failureMessage = string.Empty;
                return true;
            }
        }

        trace?.Invoke("CHECK-AFTER-LAUNCH timeout last=" + check.ToString(CultureInfo.InvariantCulture));
        failureMessage = $"Win4POS({server}:{port.ToString(CultureInfo.InvariantCulture)}) 접속에 실패했습니다(리턴 {check.ToString(CultureInfo.InvariantCulture)}). Win4POS 실행 상태와 트레이 아이콘을 확인해 주세요.";
        return false;
    }

    public KpnWin4PosTransactionResult RunTransaction(KpnWin4PosTransactionRequest request, string server, int port, Action<string>? trace)
        => RunTransaction(request, server, port, trace, null);

    /// <summary>
    /// Order matters: bind the single-use context, honour an early cancel, claim the process-wide
    /// flag, then count the call and publish the active request. Early exits after binding complete
    /// the context. The finally block clears the active fields and completes the context under
    /// _operationSync before releasing the flag, so a later stop sees IsCompleted and sends
    /// nothing.
    /// </summary>
    public KpnWin4PosTransactionResult RunTransaction(
        KpnWin4PosTransactionRequest request,
        string server,
        int port,
        Action<string>? trace,
        KpnWin4PosCancellationContext? cancellationContext)
    {
        var rawRequestSummary = request.ToSummary();
        if (cancellationContext is not null && !cancellationContext.TryBind(this, request))
        {
            return KpnWin4PosTransactionResult.CreateFailure("context", KpnWin4PosReturnCodes.InvalidState, "종료되었거나 이미 사용한 서명 요청입니다.", rawRequestSummary, null);
        }

        if (cancellationContext?.IsCancellationRequested == true)
        {
            cancellationContext.Complete();
            return CreateScopedCancellation(rawRequestSummary);
        }

        // A concurrent caller gets a Busy result right away instead of waiting on _callSync.
        if (Interlocked.CompareExchange(ref _isTransactionRunning, 1, 0) != 0)
        {
            cancellationContext?.Complete();
            return KpnWin4PosTransactionResult.CreateFailure(
                "busy",
                KpnWin4PosReturnCodes.Busy,
                "이전 KPN 카드결제 요청이 아직 처리 중입니다. 단말기의 결제 대기 화면이 끝난 뒤 다시 시도해 주세요.",
                rawRequestSummary,
                null);
        }

        BeginCall();
        lock (_operationSync)
        {
            _activeRequest = request;
            _activeCancellationContext = cancellationContext;
        }

        try
        {
            lock (_callSync)
            {
                return RunTransactionCore(request, server, port, trace, rawRequestSummary, cancellationContext);
            }
        }
        finally
        {
            lock (_operationSync)
            {
                _nativeExecuteRunning = false;
                _activeRequest = null;
                _activeCancellationContext = null;
                cancellationContext?.Complete();
            }
            // The flag is released only after the context is completed, so IsTransactionRunning
            // stays true until no stop can reach this request.
            Volatile.Write(ref _isTransactionRunning, 0);
            EndCall();
        }
    }

    /// <summary>
    /// Called from the context's TryRequestStop. Holding _operationSync across both the checks and
    /// the send stops RunTransaction's finally block from clearing the active fields between them.
    /// </summary>
    internal bool TryRequestStop(KpnWin4PosCancellationContext context, Action<string>? trace, out string message)
    {
        lock (_operationSync)
        {
            if (context.IsCompleted)
            {
                message = "이 서명 요청은 이미 종료되었습니다.";
                return false;
            }

            // USERSTOP은 전역 Win4POS 호출이므로, 이 요청이 아직 Execute 중이 아니면 보내지 않는다.
            if (!ReferenceEquals(_activeCancellationContext, context)
                || !ReferenceEquals(_activeRequest, context.Request)
                || !_nativeExecuteRunning)
            {
                message = "서명 입력 취소 요청을 접수했습니다.";
                return true;
            }

            // The context, its request and a running Execute all match, so the global USERSTOP is
            // sent through the unscoped overload.
            return TryRequestStop(trace, out message);
        }
    }

    private static KpnWin4PosTransactionResult CreateScopedCancellation(string rawRequestSummary)
        => KpnWin4PosTransactionResult.CreateFailure(
            "cancelled",
            KpnWin4PosReturnCodes.UserCancel,
            "서명 입력 요청이 취소되었습니다.",
            rawRequestSummary,
            null);

    /// <summary>
    /// Unscoped stop: it targets whatever transaction holds the process-wide flag, counts as a live
    /// call, and reports success only when IsConnectSuccess accepts the USERSTOP code; any
    /// exception becomes a false result with its message.
    /// </summary>
    public bool TryRequestStop(Action<string>? trace, out string message)
    {
        if (!IsTransactionRunning)
        {
            message = "진행 중인 KPN 카드결제 요청이 없습니다.";
            return false;
        }

        BeginCall();
        try
        {
            var result = UserStop();
            trace?.Invoke(@"USERSTOP -> " + result.ToString(CultureInfo.InvariantCulture));
            var success = KpnWin4PosReturnCodes.IsConnectSuccess(result);
            message = success ? "카드결제 취소 요청을 보냈습니다." : "카드결제 취소 요청이 실패했습니다. 리턴값: " + result.ToString(CultureInfo.InvariantCulture);
            return success;
        }
        catch (Exception ex)
        {
            trace?.Invoke(@"USERSTOP-ERROR " + ex.Message);
            message = "카드결제 취소 요청 중 오류가 발생했습니다: " + ex.Message;
            return false;
        }
        finally { EndCall(); }
    }

    /// <summary>
    /// Returns true at the first Win4POS process that has not exited, and disposes each Process
    /// object as the loop passes it.
    /// </summary>
    public static bool IsProcessRunning()
    {
        try
        {
            foreach (var process in Process.GetProcessesByName("Win4POS"))
            {
                using (process)
                {
                    if (!process.HasExited)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // 프로세스 조회 실패는 미실행으로 간주
        }

        return false;
    }

    /// <summary>
    /// Any exception from Term is swallowed and reported as int.MinValue.
    /// </summary>
    private int SafeTerm()
    {
        try
        {
            return Term();
        }
        catch
        {
            return int.MinValue;
        }
    }

    /// <summary>
    /// Joins parts with " / ". The first part is the described execute code if it is non-zero, else
    /// the VAN response code, else a no-approval note. Response messages 1 and 2 follow, or notices
    /// 1 and 2 when both are blank, then MSG_RET_STR unless a part already contains it. E.g. code
    /// 0, response code "05" and message 1 "Declined" give "VAN 응답코드 05 / Declined".
    /// </summary>
    private static string BuildFailureMessage(int executeCode, IReadOnlyDictionary<string, string> outputs)
    {
        var parts = new List<string>();
        if (executeCode != 0)
        {
            parts.Add(KpnWin4PosReturnCodes.Describe(executeCode) + " (리턴 " + executeCode.ToString(CultureInfo.InvariantCulture) + ")");
        }
        else if (outputs.TryGetValue("응답코드", out var vanCode) && !string.IsNullOrWhiteSpace(vanCode))
        {
            parts.Add("VAN 응답코드 " + vanCode.Trim());
        }
        else
        {
            parts.Add("Win4POS 응답에 승인번호가 없습니다.");
        }

        var reason = string.Join(" ", new[]
        {
            Get(outputs, "응답메시지1"),
            Get(outputs, "응답메시지2")
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (string.IsNullOrWhiteSpace(reason))
        {
            reason = string.Join(" ", new[] { Get(outputs, "알림1"), Get(outputs, "알림2") }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            parts.Add(reason.Trim());
        }

        var returnText = Get(outputs, "MSG_RET_STR");
        // An ordinal Contains test keeps a return text from being repeated when an earlier part
        // already includes it.
        if (!string.IsNullOrWhiteSpace(returnText) && !parts.Any(part => part.Contains(returnText, StringComparison.Ordinal)))
        {
            parts.Add(returnText.Trim());
        }

        return string.Join(" / ", parts);
    }

    private static string Get(IReadOnlyDictionary<string, string> outputs, string key)
        => outputs.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// Throws when the export is missing, which EnsureLoaded relies on to free the handle.
    /// </summary>
    private static TDelegate GetExport<TDelegate>(nint handle, string name) where TDelegate : Delegate
    {
        var address = NativeLibrary.GetExport(handle, name);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
    }

    /// <summary>
    /// All exports use StdCall and take NUL-terminated byte arrays, which marshal as pointers to
    /// the array data; the buffer-and-length pairs let the DLL write into memory owned by the
    /// caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ServerDelegate(byte[] server, byte[] port);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int VoidDelegate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int BufferDelegate(byte[] buffer, int length);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InitDelegate(byte[] transactionId, byte[] command, byte[] cert);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InputDelegate(byte[] key, byte[] value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int OutputDelegate(byte[] key, byte[] buffer, int length);
}
