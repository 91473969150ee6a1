/*
 * Runs a seat's hardware check by launching an external engine executable and tracking it through
 * a JSON report file. Callers send prepare, status, cancel or start actions to Handle, which
 * processes them one at a time under the shared Sync lock. Start reserves activity, writes the
 * initial report and request files under Root, and launches the engine with the run id as its only
 * argument. ObserveExitAsync then fails the report if the engine exits before the report is
 * terminal. Every read passes through Answer, which turns an overdue report into a failed one once
 * the engine's exclusive mutex is free.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed record PcCheckWireRequest(string RequestId, string PcNumber, PcCheckRequest Check);
public sealed record PcCheckWireReply(string RequestId, string PcNumber, PcCheckReply Reply);

public static partial class PcCheckPolicy
{
    /// <summary>
    /// Item keys accepted by a check; Label maps these same five keys to display names.
    /// </summary>
    public static readonly string[] Items = ["cpu", "memory", "gpu", "internal-network", "external-network"];
    public const int EngineVersion = 9;
    public const int GpuShaderMultiplier = 8;
    public static readonly TimeSpan NetworkTestLimit = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ExternalNetworkTestLimit = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Upper clamp applied to a stored TimeLimitSeconds in Answer, so even a huge or corrupt limit
    /// still lets an overdue run be failed.
    /// </summary>
    public static readonly TimeSpan MaximumRunTime = TimeSpan.FromMinutes(185);
    /// <summary>
    /// Used by Visible: a completed result stays visible for three hours after its completion time.
    /// </summary>
    public static readonly TimeSpan ResultLifetime = TimeSpan.FromHours(3);
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null durations value is allowed because RunLimit falls back to 20-minute defaults for CPU,
    /// memory and GPU.
    /// </summary>
    public static bool ValidDurations(PcCheckDurations? durations) => durations is null || durations.Valid;

    /// <summary>항목별 지정 시간 + 준비·정리 여유 2분.</summary>
    public static TimeSpan RunLimit(string[] items, PcCheckDurations? durations)
    {
        // Throws instead of returning a flag; HandleCore validates both inputs before calling, so
        // the start path does not reach this throw.
        if (!ValidItems(items) || !ValidDurations(durations))
            throw new ArgumentException("검사 항목과 CPU·RAM·GPU 시간(각 1~60분)을 확인해 주세요.");
        var settings = durations ?? new PcCheckDurations(20, 20, 20);
        // If For gives 20 minutes each for cpu and memory, the limit is 1200 + 1200 + 120 = 2520
        // seconds.
        return TimeSpan.FromSeconds(items.Sum(i => settings.For(i).TotalSeconds) + 120);
    }

    /// <summary>
    /// Run ids are exactly 32 lowercase hex characters; uppercase is rejected. Because ids become
    /// file names in FileFor, they can never contain path characters.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex RunIdPattern();
    public static bool ValidId(string? id) => id is not null && RunIdPattern().IsMatch(id);
    /// <summary>
    /// Requires a completion time that is not in the future and is less than ResultLifetime old.
    /// For example, a run completed at 10:00 is visible until just before 13:00.
    /// </summary>
    public static bool Visible(DateTime? completed, DateTime now) =>
        completed is { } at && at <= now && now - at < ResultLifetime;
    /// <summary>
    /// Null Metrics counts as none; a metric counts only when its value is above zero and its label
    /// is one of the three error labels.
    /// </summary>
    public static bool HasMeasuredErrors(PcCheckStep step) => (step.Metrics ?? Array.Empty<PcCheckMetric>())
        .Any(m => m.Value > 0 && m.Label is "연산 오류" or "오류" or "픽셀·API 오류");
    /// <summary>
    /// A step that already measured errors becomes failed whatever state is requested; the reason
    /// is put in front of the existing message.
    /// </summary>
    public static PcCheckStep InterruptStep(PcCheckStep step, string state, string reason) =>
        step with { Status = HasMeasuredErrors(step) ? "failed" : state,
            Message = reason + " · " + step.Message };
    public static PcCheckReport InterruptReport(PcCheckReport report, string state, string reason,
        DateTime now, string? failureCode = null)
    {
        // Terminal reports are returned unchanged, so a late interrupt cannot overwrite a finished
        // result.
        if (report.Terminal) return report;
        // Running steps are interrupted and tagged with the failure code, and waiting steps become
        // cancelled. Steps in any other status keep their state.
        var steps = (report.Steps ?? Array.Empty<PcCheckStep>()).Select(s => s.Status switch
        {
            "running" => InterruptStep(s, state, reason) with { FailureCode = failureCode },
            "waiting" => s with { Status = "cancelled", Message = "미실행 · " + reason },
            _ => s
        }).ToArray();
        // The overall status is failed if any step failed, including steps that had already
        // failed; otherwise it takes the requested state.
        return report with { Status = steps.Any(s => s.Status == "failed") ? "failed" : state,
            Message = reason, CompletedAtUtc = now, Steps = steps, FailureCode = failureCode };
    }
    public static string Label(string item) => item switch
    {
        "cpu" => "CPU", "memory" => "메모리", "gpu" => "그래픽카드",
        "internal-network" => "내부 인터넷", "external-network" => "외부 인터넷", _ => item
    };
}
public static partial class PcCheckReportFile
{
    /// <summary>같은 경로의 저장 작업을 프로세스 간 뮤텍스로 직렬화한다.</summary>
    public static void Write(string path, PcCheckReport report)
    {
        // The mutex name is a SHA-256 of the uppercased full path. Different spellings of one path
        // share a mutex, and the name contains no path characters.
        var pathHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
        using var writer = new Mutex(false, @"Local\PcCafe-PcCheck-Report-" + pathHash);
        bool owner;
        // Waits at most one second. An abandoned mutex still grants ownership, so a writer that
        // died does not block later saves.
        try { owner = writer.WaitOne(TimeSpan.FromSeconds(1)); }
        catch (AbandonedMutexException) { owner = true; }
        // The timeout surfaces as an IOException; HandleCore's outer catch turns it into a failed
        // reply.
        if (!owner) throw new IOException("점검 상태 파일의 다른 저장 작업이 끝나지 않았습니다.");
        try { WriteExclusive(path, report); }
        finally { writer.ReleaseMutex(); }
    }
}
public static class PcCheckRuntime
{
    /// <summary>
    /// Guards HandleCore, Write and the read-modify-write in ObserveExitAsync, so exit handling
    /// cannot interleave with a request. Monitor locks are reentrant, so Write can be called while
    /// HandleCore holds the lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Root is a computed property rather than a field, so using it in this static initializer has
    /// no initialization-order problem.
    /// </summary>
    private static readonly PcCheckActivityReservation Activity = new(Root);
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "pc-check");
    public static event Action? Finished;
    const string EngineFileName = "PcCafePcCheck.exe";
    public static string Executable => Path.Combine(AppContext.BaseDirectory, "PcCheck", EngineFileName);
    /// <summary>
    /// CommandLine calls this with information class 60 and reads the result as a counted UTF-16
    /// string.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        Microsoft.Win32.SafeHandles.SafeProcessHandle process, int informationClass,
        IntPtr information, int length, out int returnLength);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(
        uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        Microsoft.Win32.SafeHandles.SafeProcessHandle process, int flags,
        StringBuilder name, ref int size);
    /// <summary>예약됐거나 활동 잠금을 얻지 못했거나 엔진이 실행 중이면 true.</summary>
    public static bool IsActive
    {
        get
        {
            // A reservation made in this process counts as active without probing the lease.
            if (Activity.IsReserved) return true;
            try
            {
                // The probe lease is disposed immediately. A null lease means another holder has
                // it, and any exception is treated as active.
                using var lease = PcCheckActivityLease.TryAcquire(Root, true);
                return lease is null || IsEngineRunning();
            }
            catch { return true; }
        }
    }

    /// <summary>엔진의 전역 실행 잠금이 다른 곳에 잡혀 있으면 true.</summary>
    public static bool IsEngineRunning()
    {
        // If the named mutex does not exist, no engine can be holding it.
        if (!Mutex.TryOpenExisting(@"Local\PcCafe-PcCheck-Exclusive", out var userExclusive)) return false;
        using (userExclusive)
        {
            bool running;
            // A zero-timeout wait never blocks. If it succeeds, or the mutex was abandoned, this
            // process now owns it and must release it on the next lines.
            try { running = !userExclusive.WaitOne(0); }
            catch (AbandonedMutexException) { running = false; }
            if (running) return true;
            userExclusive.ReleaseMutex();
            return false;
        }
    }

    /// <summary>전역 잠금이 잡혀 있고 이 설치의 엔진이 검사 명령으로 실행 중일 때만 참이다.</summary>
    public static bool IsInstalledEngineRunning()
    {
        // The cheap mutex check runs first, so processes are enumerated only while the lock is
        // held.
        if (!IsEngineRunning()) return false;
        foreach (var process in EngineProcesses())
            using (process)
                if (IsInstalledEnginePath(ImagePath(process.Id))
                    && IsCheckModeCommandLine(CommandLine(process.Id))) return true;
        return false;
    }

    /// <summary>
    /// Accepts a command line whose text after the executable token, once trimmed, is exactly a run
    /// id. For example, a quoted engine path followed by one 32-hex id passes. Extra arguments, a
    /// missing closing quote or an unquoted path with no arguments all fail.
    /// </summary>
    public static bool IsCheckModeCommandLine(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return false;
        var text = commandLine.TrimStart();
        string arg;
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            if (close < 0) return false;
            arg = text[(close + 1)..];
        }
        else
        {
            // For an unquoted executable, the first space or tab ends the executable token.
            var separator = text.IndexOfAny([' ', '\t']);
            arg = separator < 0 ? "" : text[separator..];
        }
        return PcCheckPolicy.ValidId(arg.Trim());
    }

    private static string? CommandLine(int processId)
    {
        using var process = OpenProcess(0x1000, false, processId); // QUERY_LIMITED_INFORMATION
        if (process.IsInvalid) return null;
        // This first call only learns the required size; its status is ignored. A size of zero or
        // over 64 KiB gives null.
        NtQueryInformationProcess(process, 60, IntPtr.Zero, 0, out var needed);
        if (needed <= 0 || needed > 64 * 1024) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (NtQueryInformationProcess(process, 60, buffer, needed, out _) != 0) return null;
            // Reads the result as a UNICODE_STRING: the byte length is in the first 16 bits and
            // the character pointer is at offset IntPtr.Size. Halving the byte length gives the
            // UTF-16 character count.
            var length = (ushort)Marshal.ReadInt16(buffer);
            var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, length / 2);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>이 프로세스가 예약했거나 설치된 엔진이 검사 중이면 true.</summary>
    public static bool IsCheckRunning => Activity.IsReserved || IsInstalledEngineRunning();

    /// <summary>전역 잠금, 설치 경로, 검사 명령행이 모두 맞는 프로세스인지 확인한다.</summary>
    public static bool IsCheckEngineProcess(int processId)
        => IsEngineRunning()
        && IsInstalledEnginePath(ImagePath(processId))
        && IsCheckModeCommandLine(CommandLine(processId));

    /// <summary>설치 폴더에서 실행 중인 PcCafePcCheck.exe가 있으면 true. 명령행 없이 파일 경로만으로 판단한다.</summary>
    public static bool IsEngineProcessRunning(string installDirectory)
    {
        string root;
        // A trailing separator is appended so that a directory such as C:\App does not match
        // C:\AppOld\ paths.
        try { root = Path.GetFullPath(installDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return false; }
        var running = false;
        foreach (var process in EngineProcesses())
        {
            // After a match, the loop keeps going only so that every Process object returned by
            // EngineProcesses is disposed.
            using (process) { if (running) continue;
                var path = ImagePath(process.Id);
                // Null or empty paths, meaning unreadable or exited processes, never count as a
                // match.
                running = !string.IsNullOrEmpty(path) && path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
        }
        return running;
    }

    /// <summary>이 PC의 PcCafePcCheck.exe 프로세스 목록. 목록을 못 읽으면 빈 배열.</summary>
    private static Process[] EngineProcesses()
    {
        // GetProcessesByName expects the name without the .exe extension.
        try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(EngineFileName)); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return []; }
    }

    /// <summary>설치된 전용 PcCheck.exe인지 비교. 대소문자 구분 없는 전체 경로 일치.</summary>
    private static bool IsInstalledEnginePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Both sides are normalized with GetFullPath before the case-insensitive comparison.
        try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Executable), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return false; }
    }
    /// <summary>경로를 읽지 못하면 엔진일 수 있다고 보고 true.</summary>
    public static bool IsEngineProcess(int processId)
    {
        // Only null, meaning unreadable, counts as the engine. An empty path, meaning the process
        // is gone, fails the path comparison.
        var path = ImagePath(processId);
        return path is null || IsInstalledEnginePath(path);
    }
    /// <summary>프로세스 이미지의 Win32 전체 경로. 없는 프로세스면 빈 문자열,
    /// 권한이 없거나 읽지 못하면 null이다.</summary>
    private static string? ImagePath(int processId)
    {
        using var process = OpenProcess(0x1000, false, processId); // QUERY_LIMITED_INFORMATION
        if (process.IsInvalid)
            return Marshal.GetLastWin32Error() == 87 ? "" : null; // ERROR_INVALID_PARAMETER
        var path = new StringBuilder(1024);
        // The size goes in as the buffer capacity and comes back as the characters written; a
        // longer path makes the call fail and yields null.
        var size = path.Capacity;
        return QueryFullProcessImageName(process, 0, path, ref size)
            ? path.ToString(0, size) : null;
    }
    public static void Log(string runId, string message)
    {
        try
        {
            Directory.CreateDirectory(Root);
            // Passes a 16 MiB size bound and a count of 3 to BoundedLogFile. Any failure is
            // swallowed so that logging never breaks a request.
            BoundedLogFile.AppendLine(
                Path.Combine(Root, "runtime.log"),
                $"[{DateTime.UtcNow:O}] run={runId} pid={Environment.ProcessId} {message}",
                Encoding.UTF8, 16L * 1024 * 1024, 3);
        }
        catch { }
    }
    public static string FileFor(string id, string suffix)
    {
        // Validating here keeps every derived file name inside Root.
        if (!PcCheckPolicy.ValidId(id)) throw new ArgumentException("점검 번호가 올바르지 않습니다.");
        return Path.Combine(Root, id + suffix);
    }
    public static PcCheckReply Handle(PcCheckRequest request)
    {
        // One lock means reservation checks, file checks and writes from concurrent requests never
        // interleave.
        lock (Sync) return HandleCore(request);
    }
    private static PcCheckReply HandleCore(PcCheckRequest request)
    {
        if (!PcCheckPolicy.ValidId(request.RunId)) return new PcCheckReply(false, "점검 번호가 올바르지 않습니다.");
        try
        {
            Directory.CreateDirectory(Root);
            // Read may return an in-memory timed-out version of the report; that version is not
            // saved back here.
            var current = Read(request.RunId);
            switch (request.Action)
            {
                // Prepare only checks and reserves; it never launches the engine. It reports
                // EngineVersion on success, and its fourth reply argument is true only when the
                // reservation fails.
                case "prepare":
                    if (!PcCheckPolicy.ValidDurations(request.Durations))
                        return new PcCheckReply(false, "검사 시간은 각 1~60분이어야 합니다.");
                    if (IsEngineRunning())
                        return new PcCheckReply(false, "이 PC는 이미 점검 중입니다.");
                    if (!File.Exists(Executable))
                        return new PcCheckReply(false, "점검 프로그램이 없습니다. 좌석 클라이언트를 업데이트해 주세요.");
                    if (!Activity.TryReserve(request.RunId, false))
                        return new PcCheckReply(false, "클라이언트 업데이트 또는 다른 점검 준비가 끝나기를 기다립니다.", null, true);
                    return new PcCheckReply(true, "점검 프로그램 준비 완료", null, false,
                        PcCheckPolicy.EngineVersion);
                case "status":
                    return new PcCheckReply(current is not null,
                        current?.Message ?? "점검 시작을 확인하지 못했습니다.", current);
                case "cancel":
                    // The .cancel marker file stays on disk, which makes a later start with the
                    // same id fail. The marker is written even when no report exists yet.
                    Log(request.RunId, "Authenticated cancel command received.");
                    File.WriteAllText(FileFor(request.RunId, ".cancel"), "cancel");
                    Activity.Release(request.RunId, true);
                    return new PcCheckReply(true, "점검 중단을 요청했습니다.", current);
                case "start":
                    // A repeated start is answered with the existing report and launches nothing.
                    if (current is not null)
                        return new PcCheckReply(true, current.Message, current);
                    if (!PcCheckPolicy.ValidItems(request.Items) || !PcCheckPolicy.ValidDurations(request.Durations))
                        return new PcCheckReply(false, "검사 항목과 시간(각 1~60분)을 확인해 주세요.");
                    if (!File.Exists(Executable)) return new PcCheckReply(false, "좌석 클라이언트 업데이트가 필요합니다.");
                    if (File.Exists(FileFor(request.RunId, ".cancel")))
                        return new PcCheckReply(false, "취소된 점검입니다.");
                    if (!Activity.TryReserve(request.RunId, true))
                        return new PcCheckReply(false, "클라이언트 업데이트 또는 다른 점검 준비 중입니다. 완료 후 다시 시작해 주세요.");
                    // The initial report puts every step in waiting, in OrderedItems order, and
                    // stores the RunLimit in whole seconds.
                    var report = new PcCheckReport(request.RunId, "starting", "전체화면 준비 중", DateTime.UtcNow, null,
                        PcCheckPolicy.OrderedItems(request.Items)
                            .Select(item => new PcCheckStep(item, "waiting", "대기")).ToArray(),
                        0, (int)PcCheckPolicy.RunLimit(request.Items, request.Durations).TotalSeconds);
                    // Both files are written before the launch, so a status request or the exit
                    // observer always finds a report.
                    Write(report);
                    File.WriteAllText(FileFor(request.RunId, ".request.json"),
                        JsonSerializer.Serialize(request, PcCheckPolicy.Json));
                    try
                    {
                        var process = Process.Start(new ProcessStartInfo(Executable)
                        {
                            UseShellExecute = false, CreateNoWindow = true,
                            WorkingDirectory = Path.GetDirectoryName(Executable),
                            ArgumentList = { request.RunId }
                        }) ?? throw new IOException("점검 프로그램을 실행하지 못했습니다.");
                        Log(request.RunId, "Engine started. child=" + process.Id);
                        // Not awaited; ObserveExitAsync owns the process from here and disposes
                        // it.
                        _ = ObserveExitAsync(process, request.RunId);
                    }
                    catch (Exception e)
                    {
                        // On a launch failure, the reservation is released and a failed report is
                        // saved; the reply reads that report back from disk.
                        Activity.Release(request.RunId, false);
                        Write(report with
                        {
                            Status = "failed", Message = e.Message, CompletedAtUtc = DateTime.UtcNow
                        });
                        return new PcCheckReply(false, e.Message, Read(request.RunId));
                    }
                    return new PcCheckReply(true, "점검을 시작했습니다.", report);
                default:
                    return new PcCheckReply(false, "지원하지 않는 점검 명령입니다.");
            }
        }
        catch (Exception e)
        {
            // A start that threw after TryReserve, for example on a report-save timeout, must not
            // keep its reservation.
            if (request.Action == "start") Activity.Release(request.RunId, false);
            return new PcCheckReply(false, "점검 상태 처리 실패: " + e.Message);
        }
    }
    private static async Task ObserveExitAsync(Process process, string runId)
    {
        try
        {
            // The await happens outside Sync, so waiting for the engine never blocks requests.
            await process.WaitForExitAsync().ConfigureAwait(false);
            Log(runId, "Engine exited. code=" + process.ExitCode);
            try
            {
                lock (Sync)
                {
                    var current = Read(runId);
                    // Only a non-terminal report is rewritten, so a result the engine completed
                    // itself is kept. The exit code is printed as eight hex digits, so -1 becomes
                    // 0xFFFFFFFF.
                    if (current is not null && !current.Terminal)
                        Write(PcCheckPolicy.InterruptReport(current, "failed",
                            $"점검 프로그램이 결과 완료 전에 종료되었습니다. 종료 코드 0x{(uint)process.ExitCode:X8}",
                            DateTime.UtcNow, "process-exit"));
                }
            }
            finally
            {
                // The reservation is released even if the report write threw. Finished is raised
                // for every exit code except 2 and 3.
                Activity.Release(runId, false);
                if (process.ExitCode is not 2 and not 3) Finished?.Invoke();
            }
        }
        catch (Exception e)
        {
            // The task is never awaited, so errors are traced here rather than rethrown.
            Trace.TraceError("PC check exit: " + e.Message);
        }
        finally { process.Dispose(); }
    }
    /// <summary>저장된 점검 보고서 파일을 읽는다. 없으면 null.</summary>
    public static PcCheckReport? ReadSaved(string id)
    {
        var path = FileFor(id, ".report.json");
        if (!File.Exists(path)) return null;
        // Sharing ReadWrite and Delete means this reader does not block another process that
        // writes or deletes the file.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<PcCheckReport>(input, PcCheckPolicy.Json);
    }
    public static PcCheckReport? Read(string id) => Answer(ReadSaved(id), DateTime.UtcNow, IsEngineRunning);
    /// <summary>
    /// Takes the time and the engine probe as arguments, so the result depends only on its inputs.
    /// </summary>
    public static PcCheckReport? Answer(PcCheckReport? report, DateTime now, Func<bool> engineRunning)
    {
        if (report is null || report.Terminal) return report;
        // The stored limit is clamped to 1..11100 seconds. A 15-second grace is then added, so a
        // 2520-second run started at 10:00:00 is left untouched until 10:42:15.
        var limit = TimeSpan.FromSeconds(Math.Clamp(report.TimeLimitSeconds, 1, (int)PcCheckPolicy.MaximumRunTime.TotalSeconds));
        if (now - report.StartedAtUtc <= limit + TimeSpan.FromSeconds(15)) return report;
        // Past the deadline, the report is still trusted while the engine's mutex is held.
        // Otherwise running steps fail with response-timeout.
        return engineRunning() ? report
            : PcCheckPolicy.InterruptReport(
                report, "failed", "점검 프로그램 응답이 중단되었습니다.", now, "response-timeout");
    }
    public static void Write(PcCheckReport report)
    {
        // Sync is taken before the per-path mutex, the same order used when Write runs inside
        // HandleCore.
        lock (Sync) PcCheckReportFile.Write(FileFor(report.RunId, ".report.json"), report);
    }
}
