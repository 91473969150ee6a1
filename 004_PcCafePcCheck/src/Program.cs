/*
 * Picks one of four modes from the arguments: a GPU worker child, an offscreen preview rendered to
 * a file, an interactive preview window, or a real check identified by a run id. A real check
 * first takes the activity lease and a session-wide named mutex. It then reads and validates the
 * id's request file, prepares CPU scheduling, installs exception guards and runs CheckForm until
 * it closes. Refusals and crashes are recorded as failed reports through PcCheckRuntime. Exit
 * codes are 0 for success, 1 for an error, 2 for bad arguments or a bad request, and 3 for busy.
 */
using System.Windows.Forms;
using System.Text.Json;
using System.Threading;
using ElbeDex;

namespace PcCafePcCheck;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Scheduling setup problems of these two exception kinds are ignored, so the worker child
        // still runs with default scheduling.
        if (args.Length > 0 && args[0] == "--gpu-worker")
        {
            try { CpuScheduling.PrepareProcess(); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { }
            return GpuWorker.RunChild(args);
        }
        // Arguments are an output path, an optional preview item and an optional WIDTHxHEIGHT
        // size.
        if (args.Length is >= 2 and <= 4 &&
            args[0] == "--render-preview")
        {
            // Any exception is written beside the output as "<path>.error.txt", and the exit code
            // is 1.
            try
            {
                ApplicationConfiguration.Initialize();
                // The preview uses a placeholder request with a fresh id and null durations; the
                // extra true argument is also what the interactive preview passes.
                using var form = new CheckForm(new PcCheckRequest(Guid.NewGuid().ToString("N"), "preview",
                    PcCheckPolicy.Items, "", "27")
                { Durations = null }, true)
                { FormBorderStyle = FormBorderStyle.None, ClientSize = new(1920, 1080) };
                if (args.Length >= 3) form.SetPreviewItem(args[2]);
                int width = 1920, height = 1080;
                if (args.Length == 4)
                {
                    var size = args[3].Split('x');
                    // For example, "2560x1440" passes, while "800x300" returns 2 because 300 is
                    // below the 360 minimum; a malformed size also returns 2 before anything is
                    // rendered.
                    if (size.Length != 2 || !int.TryParse(size[0], out width) || !int.TryParse(size[1], out height)
                        || width is < 640 or > 7680 || height is < 360 or > 4320) return 2;
                }
                form.RenderPreview(Path.GetFullPath(args[1]), width, height); return 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.GetFullPath(args[1]) + ".error.txt", ex.ToString()); return 1; }
        }
        if (args is [var localPreview] && localPreview == "--preview")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new CheckForm(new PcCheckRequest(Guid.NewGuid().ToString("N"), "preview", PcCheckPolicy.Items, "", "27")
            { Durations = null }, true));
            return 0;
        }
        // Every other invocation must be exactly one id that PcCheckPolicy accepts.
        if (args.Length != 1 || !PcCheckPolicy.ValidId(args[0])) return 2;
        var id = args[0];
        // A null lease means the client is updating, so a failed report with code
        // "update-in-progress" is written. The using keeps the lease held for the whole run.
        using var activity = PcCheckActivityLease.TryAcquire(PcCheckRuntime.Root, false);
        if (activity is null)
        {
            PcCheckRuntime.Write(new PcCheckReport(id, "failed",
                "클라이언트 업데이트 중이어서 점검을 시작하지 않았습니다.", DateTime.UtcNow, DateTime.UtcNow,
                null, 0, 480, "update-in-progress"));
            return 3;
        }
        using var mutex = new Mutex(false, "Local\\PcCafe-PcCheck-Exclusive");
        bool owned;
        // WaitOne(0) never blocks. An abandoned mutex means the previous holder exited without
        // releasing it; ownership still passes to this thread, so it counts as owned.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        // Returning here happens before the try block, so the request file is left alone and no
        // release is attempted on a mutex this process never owned.
        if (!owned)
        {
            PcCheckRuntime.Write(new PcCheckReport(id, "failed", "이 PC는 이미 점검 중입니다.",
                DateTime.UtcNow, DateTime.UtcNow));
            return 3;
        }
        try
        {
            var text = File.ReadAllText(PcCheckRuntime.FileFor(id, ".request.json"));
            var request = JsonSerializer.Deserialize<PcCheckRequest>(text, PcCheckPolicy.Json);
            // The run id inside the file must match the argument, so a request written for another
            // run is rejected.
            if (request is null || request.RunId != id || !PcCheckPolicy.ValidItems(request.Items)
                || !PcCheckPolicy.ValidDurations(request.Durations)) return 2;
            PrepareScheduling(id);
            using var supervisor = new CheckSupervisor(request);
            GuardUnhandled(id);
            ApplicationConfiguration.Initialize();
            using var form = new CheckForm(request);
            Application.Run(form);
            return 0;
        }
        catch (Exception ex)
        {
            // If a report was already saved it is marked failed; otherwise a fresh "running"
            // report is built so there is something to interrupt.
            var interrupted = PcCheckRuntime.ReadSaved(id) ?? new PcCheckReport(id, "running",
                "점검 준비 중", DateTime.UtcNow, null);
            PcCheckRuntime.Write(PcCheckPolicy.InterruptReport(interrupted, "failed",
                "점검 프로그램 오류: " + ex.Message, DateTime.UtcNow));
            return 1;
        }
        finally
        {
            // The nested finally releases the mutex even if deleting the request file throws.
            try { File.Delete(PcCheckRuntime.FileFor(id, ".request.json")); }
            finally { mutex.ReleaseMutex(); }
        }
    }

    // Keep the gating loop alive through an uncovered exception, but record it on disk so no
    // success can ever follow a crash.
    static void GuardUnhandled(string id)
    {
        var uiErrors = 0;
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // message loop.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            // Log the first occurrence and a bounded few more, then only count.
            var count = Interlocked.Increment(ref uiErrors);
            if (count is 1 or 10 or 100)
                PcCheckRuntime.Log(id, $"UI exception x{uiErrors} (continuing): {e.Exception}");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marking the exception observed stops it from being escalated when the finalizer
            // collects the task.
            e.SetObserved();
            PcCheckRuntime.Log(id, "unobserved task exception: " + e.Exception.GetBaseException().Message);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            PcCheckRuntime.Log(id, "fatal exception: " + e.ExceptionObject);
            // Only a saved report that is not already terminal is overwritten, so a finished
            // result is never replaced; errors here are swallowed because the process is already
            // going down.
            try
            {
                var saved = PcCheckRuntime.ReadSaved(id);
                if (saved is { Terminal: false })
                    PcCheckRuntime.Write(PcCheckPolicy.InterruptReport(saved, "failed",
                        "점검 프로그램 내부 오류로 종료되었습니다: " + (e.ExceptionObject as Exception)?.Message,
                        DateTime.UtcNow, "engine-crash"));
            }
            catch (Exception) { }
        };
    }

    static void PrepareScheduling(string id)
    {
        try
        {
            var scheduling = CpuScheduling.PrepareProcess();
            PcCheckRuntime.Log(id, $"CPU scheduling: logical={scheduling.SystemLogical} inherited={scheduling.InheritedLogical} priority={scheduling.InheritedPriority} raised={scheduling.PriorityRaised} affinity={scheduling.AffinityProblem ?? "ok"} job={scheduling.InJob} cap={scheduling.JobCpuCapPercent?.ToString() ?? "-"} jobAffinity={scheduling.JobAffinityLimited} throttlingOff={scheduling.PowerThrottlingOff} efficient={scheduling.EfficientProcessors}");
            // One checker worker per logical processor, so each gets its own thread.
            ThreadPool.GetMinThreads(out var min, out var io);
            // The pool minimum is raised to at least the logical processor count: a minimum of 4
            // on a 16-processor system becomes 16, while an existing minimum of 32 stays.
            ThreadPool.SetMinThreads(Math.Max(min, scheduling.SystemLogical), io);
        }
        catch (Exception ex)
        {
            PcCheckRuntime.Log(id, "CPU scheduling preparation failed: " + ex.Message);
        }
        // This is outside the try, so the UI thread gets above-normal priority even when
        // scheduling preparation fails.
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
    }
}
