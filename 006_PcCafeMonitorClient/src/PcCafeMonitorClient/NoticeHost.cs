using System.Windows.Forms;

namespace PcCafeMonitorClient;

/// <summary>
/// Reads one notice package, checks it, and shows it once, then returns to whatever
/// launched it. It exits rather than waits, so the starter never blocks the desktop.
/// </summary>
internal static class NoticeHost
{
    /// <summary>A second copy started for this user exits at once; only one viewer means only one pass.</summary>
    public static int Run(NoticeLaunchOptions options)
    {
        // The mutex is per user name within the session; a copy that does not get it exits with 0
        // and shows nothing.
        using var mutex = new Mutex(true,
            NoticeNames.MutexName(Environment.UserName), out var owned);
        if (!owned) return 0;

        try
        {
            return RunCore(options);
        }
        finally
        {
            // Release can throw when ownership has been lost; the viewer is already ending then,
            // so the error is ignored.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
    }

    private static int RunCore(NoticeLaunchOptions options)
    {
        // The handlers are attached before anything loads, so any unhandled error is logged and
        // ends the process with code 1.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Crash("화면", e.Exception);
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Crash("스레드", e.ExceptionObject as Exception);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var directory = NoticeNames.ResolveDirectory(options.Directory,
            AppContext.BaseDirectory);
        var loaded = ImageNoticeLoader.Load(directory);

        foreach (var skipped in loaded.Skipped)
            ClientLog.Write($"이미지 공지: 이 장은 건너뜁니다 — {skipped}");

        // Skipped images are logged before the error check, so their reasons appear even when the
        // load fails as a whole.
        if (loaded.Error is not null)
        {
            ClientLog.Write($"이미지 공지: 보여 줄 수 없습니다 — {loaded.Error}");
            return 2;
        }
        if (!loaded.CanShow || loaded.Manifest is null)
        {
            // A showable notice with no usable image is exit code 2, while a notice switched off
            // is a normal exit 0.
            if (loaded.Manifest?.IsShowable == true)
            {
                ClientLog.Write("이미지 공지: 재생할 수 있는 이미지가 없어 창 없이 끝냅니다.");
                return 2;
            }
            ClientLog.Write($"이미지 공지: 꺼져 있거나 이미지가 없어 창 없이 끝냅니다.");
            return 0;
        }

        // Primary screen only.
        var workingArea = Screen.PrimaryScreen?.Bounds;
        if (workingArea is null)
        {
            ClientLog.Write("이미지 공지: 주 모니터를 찾지 못해 끝냅니다.");
            return 2;
        }

        var controller = new NoticeController(loaded.Images,
            loaded.Manifest.Mode, loaded.Manifest.ShowHint,
            randomCount: loaded.Manifest.RandomCount);
        ClientLog.Write($"이미지 공지 시작: {controller.Count}장, 순서 {loaded.Manifest.Mode}, " +
                        $"버전 {loaded.Manifest.Version}, 창 {workingArea.Value.Width}x{workingArea.Value.Height}");

        var recorder = new NoticeShownRecorder(options.MarkerPath, loaded.Manifest.Version,
            null, ClientLog.Write);
        // "Shows it once": a notice already seen in this logon exits without a window.
        if (recorder.WasShown) return 0;
        using var presenter = new NoticeImagePresenter();
        using var form = new ImageNoticeForm(controller, presenter, workingArea.Value);
        form.FirstRevealed += () => recorder.Record("창이 손님 눈에 보임");
        Application.Run(form);
        // If drawing failed before the window was ever seen, nothing is recorded and the exit code
        // is 2, so the notice counts as not shown.
        if (form.DrawingFailed && !recorder.Written)
            return 2;
        // Record can run twice, once on the first reveal and again here; whether that writes twice
        // is up to the recorder.
        recorder.Record("정상 종료");
        return 0;
    }

    private static void Crash(string where, Exception? error)
    {
        ClientLog.Write($"이미지 공지 오류({where}): {error?.GetType().Name} {error?.Message}");
        Environment.Exit(1);
    }
}
