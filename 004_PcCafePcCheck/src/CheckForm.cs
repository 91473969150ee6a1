/*
 * Runs a full-screen, top-most check of a list of hardware and network items and paints its live
 * progress. RunAsync walks the items in order and hands each one to DiagnosticTests.RunAsync
 * through RunItemAsync, which puts it under an ItemWatchdog. Every progress report passes through
 * WithHistory and Update into the shared _report record. A one-second timer saves that record,
 * looks for a remote cancel file and beats the heartbeat, while a 50 ms timer only repaints. Stops
 * from every source meet in one first-wins _stopReason and the _cancel token, and the finally
 * block of RunAsync writes the final report and closes the form. In preview mode no test runs;
 * SetPreviewItem fills the report with sample data instead.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using ElbeDex;

namespace PcCafePcCheck;

/// <summary>
/// The test progress callback can run off the UI thread. That is why _latestStep is written with
/// Volatile, WithHistory takes a lock, and the callback marshals Update through BeginInvoke, while
/// all other fields are used on the UI thread.
/// </summary>
sealed class CheckForm : Form
{
    /// <summary>
    /// Painting palette. Red is the accent for load items and Blue for network items (see
    /// PaintCheckContent); Green, Amber and Dim mark passed, problem and idle states throughout the
    /// layout.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(241, 242, 245), Muted = Color.FromArgb(172, 178, 190), Dim = Color.FromArgb(128, 135, 150), Red = Color.FromArgb(225, 29, 60), Green = Color.FromArgb(47, 208, 138), Blue = Color.FromArgb(76, 141, 255);
    // An item that has not reported for this long is given up on.
    internal static readonly TimeSpan ItemSilenceLimit = TimeSpan.FromSeconds(40);
    // How long the next item waits for a test that was left running by an
    // earlier item before it starts anyway.
    internal static readonly TimeSpan CleanupWait = TimeSpan.FromSeconds(30);
    // Extra time an item may run past its planned duration before the watchdog
    // gives up on it.
    internal static readonly TimeSpan LoadItemOverrun = TimeSpan.FromSeconds(40), NetworkItemOverrun = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Seconds held back at the end of the run limit. For example, with a 300 s limit, an item
    /// planned at 20 s plus 40 s overrun still starts at 200 s elapsed (260 ≤ 280), but is skipped
    /// at 230 s (290 &gt; 280).
    /// </summary>
    internal static readonly TimeSpan FinishReserve = TimeSpan.FromSeconds(20);
    // Time allowed for the final report save.
    internal static readonly TimeSpan FinalSaveBudget = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Amber marks errors and warnings. Line is a faint translucent white used for card borders and
    /// rules.
    /// </summary>
    static readonly Color Amber = Color.FromArgb(245, 183, 59), Line = Color.FromArgb(27, 255, 255, 255);
    readonly PcCheckRequest _request;
    readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Saves _report through PcCheckRuntime.Write and keeps a failure count and the last error. The
    /// tick and the final and session-end saves use that count to decide whether to log or to
    /// retry.
    /// </summary>
    readonly CheckReportPersistence _persistence = new(PcCheckRuntime.Write);
    /// <summary>
    /// Holds the first reason the run was stopped. It is only ever set with CompareExchange against
    /// null, so later reasons never replace it.
    /// </summary>
    CheckStopReason? _stopReason;
    /// <summary>
    /// The status tick, once per second, which proves the run is alive and persists the report.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Blank cover windows, one per non-primary screen, shown while the check runs and disposed at
    /// the end.
    /// </summary>
    readonly List<Form> _covers = [];
    /// <summary>
    /// Rolling samples per metric label, at most 60 each. They are cleared when each item starts,
    /// so values from one item never leak into the next.
    /// </summary>
    readonly Dictionary<string, List<double>> _series = new(StringComparer.Ordinal);
    readonly CheckVisualAssets _visuals = new();
    /// <summary>
    /// Repaints every 50 ms so the pulsing dot, spinning arcs and bar gleam keep moving between
    /// data updates.
    /// </summary>
    readonly System.Windows.Forms.Timer _animation = new() { Interval = 50 };
    /// <summary>
    /// Time base for all animation phases, read through Motion.
    /// </summary>
    readonly Stopwatch _visualClock = Stopwatch.StartNew();
    readonly bool _preview;
    /// <summary>
    /// The single record that is saved and painted. It is replaced as a whole with `with`
    /// expressions rather than changed in place, so a save or paint always sees a consistent
    /// snapshot.
    /// </summary>
    PcCheckReport _report;
    // The latest state the running test itself reported.
    PcCheckStep? _latestStep;
    /// <summary>
    /// Reads live temperatures, clock and power. It is created when the run starts and disposed in
    /// RunAsync's finally block.
    /// </summary>
    CheckTemperature? _temperature;
    /// <summary>
    /// Sample history for the current item only. It is replaced at each item start, together with
    /// _stageStarted and _stageClock.
    /// </summary>
    CheckHistory? _history;
    DateTime _stageStarted;
    Stopwatch _stageClock = new();
    /// <summary>
    /// Serialises WithHistory, which is reached both from the test callback thread and from the UI
    /// thread.
    /// </summary>
    readonly object _historyGate = new();
    CheckInputLock? _input;
    /// <summary>
    /// _current indexes the item shown on screen. _holdTicks counts status ticks so shutdown
    /// cancelling happens every fifth one. _shutdownsCancelled adds a note to the final message.
    /// </summary>
    int _current, _holdTicks, _shutdownsCancelled;
    /// <summary>
    /// _finished switches off on-top handling, close refusal, WndProc interception and Update.
    /// _sessionEnded tells the final save that a session-end save already happened.
    /// </summary>
    bool _finished, _sessionEnded, _resourcesDisposed;
    // An item that stops answering is given up on and left running in the
    // background. The next item waits for it before starting.
    Task? _leftBehind;
    /// <summary>
    /// Cached backdrop bitmap, built on first paint.
    /// </summary>
    Bitmap? _backdrop;
    /// <summary>
    /// A long counter so Interlocked.Increment can count paint failures across repaints.
    /// </summary>
    long _paintFailures;

    /// <summary>
    /// Builds a waiting report from the ordered items, sizes a borderless window to the primary
    /// screen and wires the timers and close handling. A real run starts on Shown. A preview
    /// instead marks itself finished, so close refusal, on-top handling and shutdown cancelling all
    /// stay off.
    /// </summary>
    public CheckForm(PcCheckRequest request, bool preview = false)
    {
        _request = request;
        _preview = preview;
        // Every item starts as "waiting", in policy order. That order is the order RunAsync runs
        // them and LeftColumn lists them.
        var ordered = PcCheckPolicy.OrderedItems(request.Items).Select(i => new PcCheckStep(i, "waiting", "대기")).ToArray();
        // The limit is stored in the report in whole seconds; the cast drops any fraction.
        var limitSeconds = (int)PcCheckPolicy.RunLimit(request.Items, request.Durations).TotalSeconds;
        _report = new(request.RunId, "running", "점검 준비", DateTime.UtcNow, null, ordered, 0, limitSeconds);
        Text = "엔터 PC 점검";
        BackColor = Color.FromArgb(14, 16, 20);
        ForeColor = Ink;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Falls back to a 1280x720 window when no primary screen is reported.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        _animation.Tick += (_, _) => Invalidate();
        Shown += (_, _) => _animation.Start();
        // The tick keeps going after a stop request until RunAsync's finally stops it, so the
        // cancel file and saves are still handled while an item winds down.
        _timer.Tick += (_, _) =>
        {
            // First, because it is this that proves the run itself is alive.
            CheckHeartbeat.UiBeat();
            try
            {
                if (!_finished)
                {
                    // Re-asserts top-most on every tick while running, in case another window has
                    // been raised over the form.
                    CheckPower.StayOnTop(Handle);
                    // Every fifth tick, cancel any pending Windows shutdown
                    // countdown so the check is not interrupted from outside.
                    if (++_holdTicks % 5 == 0 && CheckPower.CancelPendingShutdown())
                    { _shutdownsCancelled++; PcCheckRuntime.Log(request.RunId, "Windows shutdown countdown cancelled during the check"); }
                }
                // A .cancel file for this run requests a remote stop. The file may be seen on many
                // ticks, but RequestStop keeps and logs only the first reason, so repeats do
                // nothing.
                if (File.Exists(PcCheckRuntime.FileFor(request.RunId, ".cancel"))) RequestStop(CheckStopReason.Remote);
                // A failed save is logged only when Worth says so.
                if (!_persistence.Save(_report) && CheckReportPersistence.Worth(_persistence.Failures))
                    PcCheckRuntime.Log(request.RunId, $"report save failed x{_persistence.Failures}: {_persistence.LastError}");
                // Repaints so status changes such as the clock show even when no test report
                // arrives.
                Invalidate();
            }
            catch (Exception error)
            { PcCheckRuntime.Log(request.RunId, "status tick error: " + error.Message); }
        };
        // Preview: a normal sizable window, no input lock, no tests. Keys 1 to 5 switch the sample
        // item.
        if (preview)
        {
            // Set first so the tick, FormClosing and WndProc treat the form as idle. Update also
            // returns early, so preview data goes straight into _report through SetPreviewItem.
            _finished = true;
            TopMost = false; ShowInTaskbar = true; FormBorderStyle = FormBorderStyle.Sizable; Text = "엔터 PC 점검 · 미리보기 (입력 차단·검사 없음)";
            ClientSize = new(1280, 720); SetPreviewItem("cpu");
            KeyPreview = true;
            // Maps D1..D5 to PcCheckPolicy.Items indexes 0..4.
            KeyDown += (_, e) => { if (e.KeyCode is >= Keys.D1 and <= Keys.D5) SetPreviewItem(PcCheckPolicy.Items[e.KeyCode - Keys.D1]); };
        }
        else Shown += async (_, _) => await RunAsync();
        // While running, the form refuses closes it can refuse. Any other close is turned into a
        // stop, so the run still ends with a named reason and a final report.
        FormClosing += (_, e) =>
        {
            if (_finished) return;
            // User, Task Manager and Windows shutdown closes are cancelled. Only the non-user ones
            // are logged, since a user close attempt is expected while the screen is locked.
            if (e.CloseReason is CloseReason.UserClosing or CloseReason.TaskManagerClosing or CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
                if (e.CloseReason != CloseReason.UserClosing) PcCheckRuntime.Log(request.RunId, "close declined while running: " + e.CloseReason);
                return;
            }
            // Any other close reason ends the run as a session end.
            RequestStop(new("failed", "프로그램 종료로 점검이 중단되었습니다. (" + e.CloseReason + ")", "session-ending"));
        };
    }

    /// <summary>
    /// Filters window messages while the check runs.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // 0x0112 is WM_SYSCOMMAND; its low four bits are masked off before comparing. 0xF140 and
        // 0xF170 are the screen saver and monitor power commands, which are answered with zero and
        // not passed on.
        if (!_finished && m.Msg == 0x0112 && (((int)m.WParam) & 0xFFF0) is 0xF140 or 0xF170)
        {
            // While running, the screen saver and monitor power-off are refused.
            m.Result = IntPtr.Zero; return;
        }
        // 0x0016 is WM_ENDSESSION; a nonzero WParam means the session really is ending, so the
        // report is written at once rather than waiting for RunAsync to unwind.
        if (!_finished && m.Msg == 0x0016 && m.WParam != IntPtr.Zero) RecordSessionEnd();
        base.WndProc(ref m);
    }

    /// <summary>
    /// Runs on the window thread during session end. The timer is stopped first so no tick saves in
    /// between. The report is marked interrupted with the session-ending reason even if an earlier
    /// reason already sits in _stopReason.
    /// </summary>
    void RecordSessionEnd()
    {
        _timer.Stop();
        _sessionEnded = true;
        var reason = CheckStopReason.SessionEnding;
        Interlocked.CompareExchange(ref _stopReason, reason, null);
        _report = PcCheckPolicy.InterruptReport(_report, reason.State, reason.Message, DateTime.UtcNow, reason.Code);
        PcCheckRuntime.Log(_request.RunId, reason.Code + ": " + reason.Message);
        // The session is ending: save the report now, before the process is killed.
        if (!_persistence.SaveFinal(_report, TimeSpan.FromSeconds(1), 100))
            PcCheckRuntime.Log(_request.RunId, "session-end report save failed: " + _persistence.LastError);
        // _cancel may already be disposed by Dispose, so that exception is ignored.
        try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
    }
    void ReleaseInputLock() => _input?.Dispose();
    /// <summary>
    /// Records the first stop reason, logs it once and cancels the run token. Later calls return
    /// without doing anything, so the cancel file, the emergency release and form closing can all
    /// call it freely.
    /// </summary>
    void RequestStop(CheckStopReason reason)
    {
        if (Interlocked.CompareExchange(ref _stopReason, reason, null) is not null) return;
        PcCheckRuntime.Log(_request.RunId, reason.Code + ": " + reason.Message);
        _cancel.Cancel();
    }

    /// <summary>
    /// Drives the whole run. It sets up power and display state, locks input, runs each item in
    /// order within the overall limit, and then, whatever the outcome, releases everything and
    /// writes the final report before closing the form. Cancellation arrives as
    /// OperationCanceledException from the token checks or from RunItemAsync.
    /// </summary>
    async Task RunAsync()
    {
        // Defaults for a clean pass. The loop and the catch blocks only downgrade them.
        var state = "completed"; var message = "선택한 점검을 완료했습니다."; List<string> notes = [];
        var skipped = false;
        var run = Stopwatch.StartNew();
        // Missing durations fall back to 20/20/20. Update, painting and the preview use the same
        // fallback.
        var durations = _request.Durations ?? new PcCheckDurations(20, 20, 20);
        var runLimit = PcCheckPolicy.RunLimit(_request.Items, _request.Durations);
        // Keeps the machine awake, cancels any countdown already pending and registers this
        // window's shutdown-block explanation. All three are undone or withdrawn in finally.
        CheckPower.KeepAwake(true);
        if (CheckPower.CancelPendingShutdown()) { _shutdownsCancelled++; PcCheckRuntime.Log(_request.RunId, "Windows shutdown countdown cancelled at the start of the check"); }
        CheckPower.ExplainShutdownBlock(Handle, true);
        try
        {
            // Covers every other screen with a blank top-most form owned by this one.
            foreach (var screen in Screen.AllScreens.Where(s => !s.Primary))
            {
                var cover = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = screen.Bounds, BackColor = BackColor, TopMost = true, ShowInTaskbar = false };
                cover.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ink, Font = new Font("Malgun Gothic", 28, FontStyle.Bold), Text = "PC 점검 중 · 잠시만 기다려 주세요" }); _covers.Add(cover); cover.Show(this);
            }
            Activate();
            _temperature = new(m => PcCheckRuntime.Log(_request.RunId, m));
            // The lock's emergency callback is marshalled to the UI thread. It releases the lock
            // before requesting the stop, so input comes back even while the run winds down.
            try { _input = new CheckInputLock(() => BeginInvoke(() => { ReleaseInputLock(); RequestStop(CheckStopReason.Emergency); })); }
            catch (Exception error) when (error is Win32Exception or EntryPointNotFoundException) { PcCheckRuntime.Log(_request.RunId, "input lock unavailable: " + error.Message); notes.Add("키보드·마우스 차단을 켜지 못해 차단 없이 점검했습니다"); }
            _timer.Start();
            _current = 0;
            // Steps are only ever advanced by this loop. _current also tells painting which item
            // is on screen.
            while (_current < _report.Steps.Length)
            {
                _cancel.Token.ThrowIfCancellationRequested();
                // Charts and Metric fallbacks start empty for each item.
                _series.Clear();
                var item = _report.Steps[_current].Item;
                // Load tests get a longer allowance than network tests.
                var allowance = item.EndsWith("network", StringComparison.Ordinal) ? NetworkItemOverrun : LoadItemOverrun;
                // A test given up on earlier may still be running; give it up to
                // CleanupWait to finish before the next item starts.
                var stillRunning = _leftBehind;
                // _leftBehind is set by RunItemAsync when it abandons a task. Waiting here keeps
                // two tests from running at once for up to CleanupWait.
                if (stillRunning is { IsCompleted: false })
                {
                    // The heartbeat stage is cleared while waiting, because no item is running
                    // yet.
                    CheckHeartbeat.Stage = "";
                    // ContinueWith turns both outcomes, including a cancelled Delay, into a normal
                    // completion. The check below then turns a real run cancellation into the
                    // exception.
                    await Task.WhenAny(stillRunning, Task.Delay(CleanupWait, _cancel.Token)).ContinueWith(_ => { },
                        TaskScheduler.Default);
                    _cancel.Token.ThrowIfCancellationRequested();
                }
                // Reserve the last seconds of the run limit for the wind-down and
                // the report save; items that no longer fit are skipped.
                if (run.Elapsed + durations.For(item) + allowance > runLimit - FinishReserve)
                {
                    PcCheckRuntime.Log(_request.RunId, $"skipping from {item}: elapsed {run.Elapsed.TotalSeconds:0}s of {runLimit.TotalSeconds:0}s");
                    // Every still-waiting step, not only this one, is marked cancelled with a skip
                    // message.
                    _report = _report with { Steps = [.. _report.Steps.Select(s => s.Status == "waiting" ? s with { Status = "cancelled", Message = "미실행 · 전체 제한 시간 안에 끝낼 수 없어 건너뜀" } : s)] };
                    skipped = true; break;
                }
                // Fresh history and clocks, so samples are timed from this item's start.
                _history = new(); _stageStarted = DateTime.UtcNow; _stageClock.Restart();
                var waiting = new PcCheckStep(item, "running", "점검 준비 중");
                // Publishing the placeholder lets RunItemAsync build a failed or interrupted step
                // even if the test never reports.
                Volatile.Write(ref _latestStep, waiting);
                Update(waiting);
                CheckHeartbeat.Stage = item;
                CheckHeartbeat.Beat();
                // The item limit is its planned duration plus allowance, e.g. 20 s + 40 s = 60 s
                // for a load item.
                var final = await RunItemAsync(item, waiting, durations.For(item) + allowance);
                // When a stop arrived during the item, its last state is recorded before throwing,
                // so the report keeps the measurements taken.
                if (_cancel.IsCancellationRequested)
                {
                    Update(WithHistory(final));
                    _cancel.Token.ThrowIfCancellationRequested();
                }
                Update(WithHistory(final));
                // One failed item makes the whole run "failed", but the remaining items still run.
                if (final.Status == "failed") state = "failed";
                _current++;
            }
            CheckHeartbeat.Stage = "";
            _cancel.Token.ThrowIfCancellationRequested();
            // Message precedence: failure, then skipped items, then any warning or unsupported
            // step.
            if (state == "failed") message = "점검 중 오류가 발견되었습니다. 항목별 결과를 확인해 주세요.";
            else if (skipped) message = "점검 완료 · 시간이 모자라 남은 항목을 건너뛰었습니다. 항목별 결과를 확인해 주세요.";
            else if (_report.Steps.Any(s => s.Status is "unsupported" or "warning")) message = "점검 완료 · 주의 또는 측정 불가 항목을 확인해 주세요.";
        }
        catch (OperationCanceledException)
        {
            // Every cancellation path must leave a named state.
            var reason = _stopReason ?? (_stopReason = CheckStopReason.Unexpected);
            // A stop counts as failed when its reason says so or when any step had already failed;
            // otherwise it is cancelled.
            state = reason.State is "failed" || _report.Steps.Any(s => s.Status == "failed") ? "failed" : "cancelled";
            message = reason.Message + " 중단 전 측정값을 보존했습니다.";
        }
        catch (Exception error) { state = "failed"; message = error.Message; }
        finally
        {
            // Cleanup runs on every path. Heartbeat, timer, input lock, temperature reader and
            // covers are released before the report is finalised.
            CheckHeartbeat.Stage = "";
            _timer.Stop();
            ReleaseInputLock();
            _temperature?.Dispose(); _temperature = null;
            foreach (var cover in _covers) cover.Dispose();
            // _finished is set before Close so FormClosing lets the form close and Update ignores
            // late reports.
            _finished = true; CheckPower.ExplainShutdownBlock(Handle, false);
            if (_shutdownsCancelled > 0) notes.Add("점검 중 예약된 Windows 종료를 취소했습니다");
            if (notes.Count > 0) message += " · " + string.Join(" · ", notes);
            try
            {
                // After a session end the report was already saved; it is saved
                // again only if earlier saves had failed.
                if (_sessionEnded)
                {
                    // After a session end, RecordSessionEnd already saved the report. It is saved
                    // again only if some save had failed.
                    if (_persistence.Failures > 0 && !_persistence.SaveFinal(_report, FinalSaveBudget, 250))
                        PcCheckRuntime.Log(_request.RunId, "session-end report save failed: " + _persistence.LastError);
                }
                else
                {
                    // Turns the report into its final form. A running step is interrupted as
                    // failed or cancelled, waiting steps become cancelled and the other steps keep
                    // their results.
                    _report = _report with
                    {
                        Status = state, Message = message, CompletedAtUtc = DateTime.UtcNow,
                        FailureCode = _stopReason?.Code,
                        // Only a completed run without skipped items reports 100;
                        // otherwise the measured progress is kept.
                        Progress = state == "completed" && !skipped ? 100 : _report.Progress,
                        Steps = [.. _report.Steps.Select(s => s.Status == "running"
                            ? PcCheckPolicy.InterruptStep(s, state == "failed" ? "failed" : "cancelled", message)
                            : s.Status == "waiting" ? s with { Status = "cancelled", Message = "미실행 · 점검 중단" } : s)]
                    };
                    // The final save is retried within FinalSaveBudget. A failure is only logged,
                    // because the form closes regardless.
                    if (!_persistence.SaveFinal(_report, FinalSaveBudget, 250))
                        PcCheckRuntime.Log(_request.RunId, "final report save failed: " + _persistence.LastError);
                }
            }
            finally { CheckPower.KeepAwake(false); Close(); }
        }
    }

    /// <summary>
    /// Runs one item and always returns a step unless the whole run is cancelled, in which case it
    /// throws OperationCanceledException. The watchdog may cancel only the linked token, so an item
    /// can be failed and the run can move on.
    /// </summary>
    async Task<PcCheckStep> RunItemAsync(string item, PcCheckStep starting, TimeSpan limit)
    {
        // A linked token lets the watchdog cancel just this item, while a run cancel still reaches
        // the test.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
        // Gives up on the item after the limit or after ItemSilenceLimit without a report; every
        // callback report calls Touch.
        var watchdog = new ItemWatchdog(limit, ItemSilenceLimit);
        // Set when the item is given up on; later reports from it are ignored.
        var gone = new StrongBox<bool>(false);
        // The test task is kept so it can be left behind as _leftBehind if it never finishes.
        Task<PcCheckStep> task;
        try
        {
            // Each report from the test is ignored once the item is abandoned. Otherwise it resets
            // the silence timer, beats the heartbeat, gains history and becomes _latestStep. The
            // UI update is posted only while the form can still accept it; BeginInvoke on a handle
            // that is gone throws InvalidOperationException, which is dropped.
            task = DiagnosticTests.RunAsync(item, _request, step => { if (Volatile.Read(ref gone.Value)) return; watchdog.Touch(); CheckHeartbeat.Beat(); step = WithHistory(step); Volatile.Write(ref _latestStep, step); if (IsDisposed || _finished) return; try { BeginInvoke(() => Update(step)); } catch (InvalidOperationException) { } }, linked.Token);
        }
        catch (Exception error) { return PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, "failed", error.Message); }
        // The watchdog returns a verdict; only the Stranded, Silent and Overrun cases are handled
        // before awaiting the task.
        var verdict = await watchdog.WatchAsync(task, linked, _cancel.Token);
        // Stranded: the run was cancelled but the test has not stopped.
        if (verdict == ItemWatchdog.Verdict.Stranded)
        {
            // The run was cancelled but the item does not stop: leave it behind
            // and end the run with the stop reason.
            Volatile.Write(ref gone.Value, true);
            // The task is kept so a later item would wait for it; here the run ends anyway.
            _leftBehind = task;
            var reason = _stopReason ?? CheckStopReason.Unexpected;
            Update(WithHistory(PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, reason.State, reason.Message) with { FailureCode = reason.Code }));
            throw new OperationCanceledException(_cancel.Token);
        }
        if (verdict is ItemWatchdog.Verdict.Silent or ItemWatchdog.Verdict.Overrun)
        {
            // The item went silent or overran its limit: it is failed and the
            // run moves on to the next item.
            CheckHeartbeat.Beat();
            // The test may have finished right as the watchdog decided; a real result is kept.
            if (task.IsCompletedSuccessfully) return task.Result;
            // A real fault reports its own message. A cancellation caused by the watchdog falls
            // through to the unresponsive message.
            if (task.IsFaulted && task.Exception!.GetBaseException() is not OperationCanceledException)
                return PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, "failed", task.Exception!.GetBaseException().Message);
            // Only a task still running is marked gone and left behind; finished tasks need no
            // waiting.
            if (!task.IsCompleted) { Volatile.Write(ref gone.Value, true); _leftBehind = task; }
            // The silent message gives the silence in whole seconds; the overrun message gives
            // none.
            var reason = verdict == ItemWatchdog.Verdict.Silent
                ? $"{PcCheckPolicy.Label(item)} 검사가 {watchdog.Silence.TotalSeconds:0}초 동안 응답하지 않아 이 항목을 끝내고 다음 항목으로 넘어갑니다."
                : PcCheckPolicy.Label(item) + " 검사가 제한 시간을 넘겨 이 항목을 끝내고 다음 항목으로 넘어갑니다.";
            PcCheckRuntime.Log(_request.RunId, "item abandoned: " + item + " · " + reason);
            // Marked with failure code "item-unresponsive" so the saved report tells an abandoned
            // item from a measured failure.
            return PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, "failed", reason) with { FailureCode = "item-unresponsive" };
        }
        // Normal completion: the step the test returned is the item's final result.
        try { return await task; }
        // A cancellation while the run itself is cancelled is not a measurement failure.
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        { var reason = _stopReason ?? CheckStopReason.Unexpected; Update(WithHistory(PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, reason.State, reason.Message) with { FailureCode = reason.Code })); throw; }
        catch (OperationCanceledException) { return PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, "failed", "측정 시간이 초과되었습니다."); }
        catch (Exception error) { return PcCheckPolicy.InterruptStep(Volatile.Read(ref _latestStep) ?? starting, "failed", error.Message); }
    }

    /// <summary>
    /// Adds the current live temperature, clock and power, with the item's elapsed seconds, to the
    /// step's sample history. Without a history it returns the step unchanged.
    /// </summary>
    PcCheckStep WithHistory(PcCheckStep step)
    {
        lock (_historyGate)
        {
            // The reading is taken relative to this item's start time.
            var live = _temperature?.Read(_stageStarted);
            return _history?.Record(step, _stageClock.Elapsed.TotalSeconds, live?.Cpu, live?.Gpu, live?.CpuClockMhz, live?.CpuPowerW) ?? step;
        }
    }

    // A step already in a final state is not overwritten by a late report.
    void Update(PcCheckStep step)
    {
        // Writes one step's new state into _report and recomputes total progress. It is skipped
        // once the run has finished, so late posted reports cannot change the final record.
        if (_finished) return;
        // Works on a copy so the report held by a concurrent save or paint is never changed.
        var steps = _report.Steps.ToArray();
        var index = Array.FindIndex(steps, s => s.Item == step.Item);
        // Once a step reaches a final status, later reports for it are dropped. Unknown items are
        // ignored too.
        if (index >= 0 && steps[index].Status is "passed" or "failed" or "unsupported" or "warning" or "cancelled") return;
        if (index < 0) return;
        steps[index] = step;
        // Progress is weighted by planned duration. Example with three 20 s items at 100, 50 and 0
        // percent: done = 2000 + 1000 = 3000, all = 60, so total progress is 50.
        var done = steps.Sum(s => s.Progress * (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(s.Item).TotalSeconds);
        var all = steps.Sum(s => (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(s.Item).TotalSeconds);
        _report = _report with { Message = PcCheckPolicy.Label(step.Item) + " · " + step.Message, Steps = steps, Progress = (int)(done / all) };
        // Feeds the rolling series that Metric falls back on when a step lacks a metric.
        AddSample("진행률", step.Progress);
        foreach (var metric in step.Metrics ?? []) AddSample(metric.Label, metric.Value);
        Invalidate();
    }

    /// <summary>
    /// Releases the timers, visuals, backdrop, input lock and covers once. _cancel is cancelled
    /// before it is disposed, so a still-running test sees the cancellation.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            ReleaseInputLock();
            _timer.Dispose();
            _animation.Dispose();
            _visuals.Dispose();
            _backdrop?.Dispose();
            _cancel.Cancel();
            _cancel.Dispose();
            foreach (var cover in _covers) cover.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Seconds since the form was created, the phase for all animations.
    /// </summary>
    double Motion => _visualClock.Elapsed.TotalSeconds;

    /// <summary>
    /// Non-finite values are dropped. Each label keeps its newest 60 values, the oldest removed
    /// first.
    /// </summary>
    void AddSample(string label, double value)
    {
        if (!double.IsFinite(value)) return;
        if (!_series.TryGetValue(label, out var samples)) _series[label] = samples = [];
        samples.Add(value);
        if (samples.Count > 60) samples.RemoveAt(0);
    }

    /// <summary>
    /// Prefers the step's own metric; otherwise it uses the latest rolling sample for that label,
    /// or null if there is none.
    /// </summary>
    double? Metric(PcCheckStep step, string name) => step.Metrics?.FirstOrDefault(m => m.Label == name)?.Value
        ?? (_series.TryGetValue(name, out var values) && values.Count > 0 ? values[^1] : null);

    /// <summary>
    /// Null shows a dash. 12345 shows as "12,345" and 9.87 as "9.9".
    /// </summary>
    static string Number(double? value) => value is null ? "—" : value.Value.ToString(value >= 10000 ? "#,0" : "0.#");

    /// <summary>
    /// A paint failure must not take down the top-most screen. The error is counted and a plain
    /// fallback message is painted instead.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        try { PaintCheck(e.Graphics, ClientSize); }
        catch (Exception error)
        {
            // Logged with a count so a recurrence says how often it happened.
            var count = Interlocked.Increment(ref _paintFailures);
            // Logged only on the 1st, 100th and 1000th failure, so a repeating fault does not
            // flood the log.
            if (count == 1 || count == 100 || count == 1000) PcCheckRuntime.Log(_request.RunId, $"paint failed x{_paintFailures}: {error.GetType().Name} {error.Message}");
            try
            {
                // Clears any transform or clip left by the failed paint before drawing the
                // fallback text.
                e.Graphics.ResetTransform();
                e.Graphics.ResetClip();
                e.Graphics.Clear(BackColor);
                TextRenderer.DrawText(e.Graphics, "PC 점검 중 · 잠시만 기다려 주세요", Font, ClientRectangle, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Paints the current state into a bitmap of the given size and saves it as PNG, using the same
    /// path as on-screen painting.
    /// </summary>
    internal void RenderPreview(string path, int width = 1920, int height = 1080)
    {
        using var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(BackColor);
        PaintCheck(g, bitmap.Size);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
    /// <summary>
    /// Saves and restores the Graphics state so the scaling transform never outlives this paint.
    /// </summary>
    void PaintCheck(Graphics g, Size viewport)
    {
        var graphicsState = g.Save();
        try { PaintCheckContent(g, viewport); }
        finally { g.Restore(graphicsState); }
    }

    /// <summary>
    /// Paints the whole layout in a fixed 1920x1080 coordinate space. The left column lists all
    /// items and the right card details the item at _current, choosing network or load panels by
    /// the item name.
    /// </summary>
    void PaintCheckContent(Graphics g, Size viewport)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Fit the 1920x1080 reference design into the viewport.
        var scale = Math.Min(viewport.Width / 1920f, viewport.Height / 1080f);
        // Centres the scaled design. For a 1280x1024 window: scale = min(0.667, 0.948) = 0.667, x
        // offset 0, y offset (1024 − 720) / 2 = 152.
        g.TranslateTransform((viewport.Width - 1920f * scale) / 2f, (viewport.Height - 1080f * scale) / 2f);
        g.ScaleTransform(scale, scale);
        Background(g); Header(g);
        // The active index is clamped to the last step, because _current can reach the step count
        // after the loop.
        var steps = _report.Steps; var active = Math.Min(_current, steps.Length - 1); var step = steps[active];
        LeftColumn(g, steps, active);
        var networkMode = step.Item.EndsWith("network", StringComparison.Ordinal);
        var accent = networkMode ? Blue : Red;
        Card(g, 736, 154, 1112, 882, Color.FromArgb(23, 26, 33), Line, 26);
        // A one-pixel accent line across the top of the card, fading to transparent at both ends.
        using (var top = new LinearGradientBrush(new RectangleF(765, 155, 1050, 1), Color.FromArgb(4, accent), Color.FromArgb(4, accent), 0f) { InterpolationColors = new ColorBlend { Colors = [Color.Transparent, Color.FromArgb(150, accent), Color.Transparent], Positions = [0, .5f, 1] } })
            g.FillRectangle(top, 765, 155, 1050, 1);
        var heading = $"{active + 1:00}  /  {steps.Length:00}    ·    {PcCheckPolicy.Label(step.Item)}"; TextAt(g, heading, 772, 188, 15, accent, bold: true);
        // The error pill appears only when the step carries a finite error-count metric. It is
        // placed 18 px after the measured width of the heading.
        if (step.Metrics?.Any(m => m.Label is "연산 오류" or "오류" or "픽셀·API 오류" && double.IsFinite(m.Value)) == true) { var measured = PcCheckPolicy.HasMeasuredErrors(step); Pill(g, measured ? "오류 발견" : "오류 없음", 772 + g.MeasureString(heading, _visuals.TextFont(15, true, false), PointF.Empty, StringFormat.GenericTypographic).Width + 18, 183, 104, measured ? Amber : Green); }
        // Any item not matched falls to the external network title.
        var title = step.Item switch { "cpu" => "프로세서 부하 테스트", "memory" => "메모리 오류 검사", "gpu" => "GPU 렌더 테스트", "internal-network" => "내부 네트워크 속도 측정", _ => "외부 인터넷 속도 측정" };
        TextAt(g, title, 772, 217, 34, Ink, bold: true, width: 640); TextAt(g, DeviceDescription(step), 772, 266, 18, Muted, width: 640);
        // Load items (cpu, memory, gpu) show remaining time as a clock; network items show their
        // measurement phase.
        var duration = step.Item is "cpu" or "memory" or "gpu"; TextAt(g, duration ? "남은 시간" : "측정 단계", 1418, 184, 14, Dim, width: 250, right: true);
        TextAt(g, duration ? ClockText(Remaining(step)) : Phase(step), 1418, duration ? 203 : 209, duration ? 40 : 26, Ink, bold: true, mono: duration, width: 250, right: true);
        TextAt(g, duration ? "경과 " + Phase(step) : "실측 데이터 수집", 1418, 263, 14, Dim, width: 250, right: true);
        Ring(g, 1700, 178, 112, step.Progress, accent); Bar(g, 772, 312, 1040, 5, step.Progress, accent, true);
        if (networkMode) NetworkPanel(g, step);
        else
        {
            Stats(g, step);
            // Load items get stat tiles and either the memory panel or the compute charts; network
            // items draw their own tiles inside NetworkPanel.
            if (step.Item == "memory") MemoryPanel(g, step); else ComputePanel(g, step);
        }
        // The preview label appears only in preview mode.
        if (_preview) TextAt(g, "DESIGN PREVIEW  ·  예시 데이터  ·  입력 차단 없음", 1110, 1051, 12, Dim, right: true, width: 738);
    }

    /// <summary>
    /// Blits the cached backdrop, building it on first use.
    /// </summary>
    void Background(Graphics g)
    {
        // The glows and grid never change between repaints, so they are baked
        // once into a bitmap and then blitted.
        if (_backdrop is null)
        {
            _backdrop = new Bitmap(1920, 1080);
            using var baked = Graphics.FromImage(_backdrop);
            baked.Clear(BackColor);
            baked.SmoothingMode = SmoothingMode.AntiAlias;
            DrawBackdrop(baked);
        }
        g.DrawImage(_backdrop, new Rectangle(0, 0, 1920, 1080));
    }

    /// <summary>
    /// Two soft glows plus a 64 px grid whose lines fade with distance from a centre near (960,
    /// 460).
    /// </summary>
    static void DrawBackdrop(Graphics g)
    {
        Glow(g, new(-220, -440, 1600, 1000), Color.FromArgb(29, Red));
        Glow(g, new(1290, 500, 950, 850), Color.FromArgb(8, Blue));
        for (var x = 64; x < 1920; x += 64) for (var y = 128; y < 1040; y += 64)
        {
            // v is 1 at the centre, giving alpha 8, and falls to 0 outside the ellipse with radii
            // 1050 by 680, where the grid lines become invisible.
            var v = Math.Max(0, 1 - Math.Pow((x - 960) / 1050d, 2) - Math.Pow((y - 460) / 680d, 2));
            using var pen = new Pen(Color.FromArgb((int)(8 * v), 255, 255, 255)); g.DrawLine(pen, x, y, x + 64, y); g.DrawLine(pen, x, y, x, y + 64);
        }
    }

    /// <summary>
    /// Logo, title, seat number, machine name and the local time, which updates as the animation
    /// timer repaints.
    /// </summary>
    void Header(Graphics g)
    {
        var logo = _visuals.Logo;
        // The logo is drawn 50 px high with its width scaled to keep the aspect ratio, recoloured
        // through LogoColors.
        g.DrawImage(logo, new Rectangle(72, 44, (int)(50d * logo.Width / logo.Height), 50), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, _visuals.LogoColors);
        Rule(g, 226, 48, 226, 94); TextAt(g, "PC 점검", 250, 46, 21, Ink, bold: true); TextAt(g, "CPU · 메모리 · 그래픽카드 · 인터넷", 250, 77, 15, Muted);
        TextAt(g, _request.PcNumber + "번 좌석", 1300, 45, 24, Ink, bold: true, width: 342, right: true); TextAt(g, Environment.MachineName, 1300, 78, 15, Muted, width: 342, right: true);
        Rule(g, 1678, 47, 1678, 95); TextAt(g, DateTime.Now.ToString("HH:mm"), 1712, 46, 36, Ink, mono: true);
    }

    /// <summary>
    /// Draws the status badge, headline and one row per step, then the overall progress line and
    /// bar.
    /// </summary>
    void LeftColumn(Graphics g, PcCheckStep[] steps, int active)
    {
        Card(g, 72, 154, 161, 34, Color.FromArgb(32, Red), Color.Transparent, 17);
        // The dot's alpha pulses between 160 and 255 on a sine of Motion.
        using (var dot = new SolidBrush(Color.FromArgb((int)(160 + 95 * (Math.Sin(Motion * 4) + 1) / 2), Red))) g.FillEllipse(dot, 88, 168, 7, 7);
        TextAt(g, "점검 진행 중", 105, 160, 15, Red, bold: true);
        TextAt(g, "점검 중인 PC입니다", 70, 211, 61, Ink, bold: true, width: 614); TextAt(g, "잠시만 기다려 주세요", 73, 294, 22, Muted); TextAt(g, "키보드와 마우스 입력이 잠시 차단됩니다", 73, 329, 17, Dim);
        for (var index = 0; index < steps.Length; index++)
        {
            // Rows are 92 px apart starting at y 387, so the layout has room for up to six rows
            // above the total line at 921.
            var item = steps[index]; var y = 387 + index * 92; var running = item.Status == "running"; var passed = item.Status == "passed";
            // Green when passed, red when running, amber for failed or warning, dim otherwise.
            var color = passed ? Green : running ? Red : item.Status is "failed" or "warning" ? Amber : Dim;
            Card(g, 72, y, 608, 81, running ? Color.FromArgb(39, 23, 31) : Color.FromArgb(20, 23, 29), running ? Color.FromArgb(130, Red) : Color.FromArgb(19, 255, 255, 255), 16);
            if (running) using (var wash = new LinearGradientBrush(new RectangleF(74, y + 1, 602, 79), Color.FromArgb(18, Red), Color.Transparent, 0f)) using (var path = RoundRect(74, y + 1, 602, 79, 15)) g.FillPath(wash, path);
            StatusCircle(g, 93, y + 22, 37, color, item.Status, (index + 1).ToString());
            TextAt(g, PcCheckPolicy.Label(item.Item), 147, y + 12, 22, item.Status == "waiting" ? Muted : Ink, bold: true);
            TextAt(g, StepCaption(item), 147, y + 45, 14, running ? Muted : passed ? Color.FromArgb(150, Green) : Dim, width: 390);
            if (running) Bar(g, 147, y + 67, 390, 4, item.Progress, Red, false);
            Pill(g, StatusLabel(item.Status), 554, y + 26, 103, color);
        }
        // The remaining-time phrase is added only when TotalRemaining is above zero.
        TextAt(g, $"전체 진행   {active + 1}단계 / {steps.Length}" + (TotalRemaining(steps) is > 0 and var total ? "   ·   남은 시간 약 " + MinutesText(total) : ""), 72, 921, 16, Muted);
        TextAt(g, "시작 " + _report.StartedAtUtc.ToLocalTime().ToString("HH:mm:ss"), 400, 921, 15, Dim, mono: true, width: 280, right: true);
        Bar(g, 72, 952, 608, 6, _report.Progress, Red, false);
        // Passed items' share of the total planned time is laid over the red bar in green. For
        // example, one of three 20 s items passed fills a third of the width.
        if (steps.Count(s => s.Status == "passed") > 0)
        {
            var durations = _request.Durations ?? new PcCheckDurations(20, 20, 20);
            var doneTime = steps.Where(s => s.Status == "passed").Sum(s => durations.For(s.Item).TotalSeconds);
            var totalTime = steps.Sum(s => durations.For(s.Item).TotalSeconds);
            Bar(g, 72, 952, (float)(608 * doneTime / totalTime), 6, 100, Green, false);
        }
        TextAt(g, "점검이 끝나면 자동으로 원래 화면으로 돌아갑니다", 72, 978, 19, Muted); TextAt(g, "이 PC를 사용하시려면 카운터에 말씀해 주세요", 72, 1009, 16, Dim);
    }

    /// <summary>
    /// Load items count down from their planned duration by the elapsed-time metric, never below 0.
    /// Network items scale the duration by progress left: 20 s at 70% leaves 6 s.
    /// </summary>
    double Remaining(PcCheckStep step)
    {
        var limit = (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(step.Item).TotalSeconds;
        return step.Item is "cpu" or "memory" or "gpu" ? Math.Max(0, limit - (Metric(step, "실행 시간") ?? 0)) : limit * (100 - Math.Clamp(step.Progress, 0, 100)) / 100;
    }

    /// <summary>
    /// Running steps add their remaining time, waiting steps their full planned time, and finished
    /// steps add nothing.
    /// </summary>
    double TotalRemaining(PcCheckStep[] steps) => steps.Sum(s => s.Status == "running" ? Remaining(s) : s.Status == "waiting" ? (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(s.Item).TotalSeconds : 0);

    /// <summary>
    /// Rounds up to whole minutes: 61 s gives 2 minutes, and 3700 s gives 62 minutes, shown as 1
    /// hour 2 minutes.
    /// </summary>
    static string MinutesText(double seconds)
    {
        var whole = (int)Math.Ceiling(seconds / 60);
        return whole < 60 ? $"{whole}분" : $"{whole / 60}시간" + (whole % 60 > 0 ? $" {whole % 60}분" : "");
    }

    /// <summary>
    /// Takes a device name from a GPU message shaped like "Name/Bus · shader…": only when the
    /// second part starts with the shader word and the name is 1 to 79 characters and does not
    /// start with "GPU". Everything before the first '/' is returned.
    /// </summary>
    static string? GpuDevice(PcCheckStep step)
    {
        if (step.Item != "gpu" || string.IsNullOrWhiteSpace(step.Message)) return null;
        var parts = step.Message.Split(" · ");
        if (parts.Length < 2 || !parts[1].StartsWith("셰이더 ", StringComparison.Ordinal)) return null;
        var nameLength = parts[0].Length;
        if (nameLength <= 0 || nameLength >= 80 || parts[0].StartsWith("GPU", StringComparison.Ordinal)) return null;
        return parts[0].Split('/')[0].Trim();
    }

    /// <summary>
    /// The one-line caption under each item's name in the left column, chosen by the step's status.
    /// </summary>
    string StepCaption(PcCheckStep step)
    {
        var caption = step.Item switch { "cpu" => "프로세서 연산 · 부하 안정성", "memory" => "메모리 쓰기 · 읽기 오류", "gpu" => "그래픽 렌더링 · 픽셀 검증", "internal-network" => "좌석 ↔ 매장 서버", _ => "좌석 ↔ Speedtest 서버" };
        var durations = _request.Durations ?? new PcCheckDurations(20, 20, 20);
        // Waiting items show their planned length; network items say it is a maximum.
        if (step.Status == "waiting") return caption + "   ·   " + (step.Item.EndsWith("network", StringComparison.Ordinal) ? "최대 " : "예정 ") + MinutesText(durations.For(step.Item).TotalSeconds);
        // Running load items show the remaining clock; network items show the phase.
        if (step.Status == "running") return (step.Item is "cpu" or "memory" or "gpu" ? "남은 시간 " + ClockText(Remaining(step)) : Phase(step)) + "   ·   " + caption;
        // A finished load test shows its key reading and error count.
        string[] parts = step.Item switch
        {
            "cpu" => [Value("평균 CPU 사용률") is double cpu ? $"평균 사용률 {cpu:0}%" : null, Errs("연산 오류")],
            "memory" => [Value("검사 영역") is double mem ? $"{mem / 1024:0.#} GiB 검사" : null, Errs("오류")],
            "gpu" => [GpuDevice(step), Value("셰이더 배수") is double shader ? $"셰이더 {shader:0}배" : null, Errs("픽셀·API 오류")],
            _ => [Value("다운로드") is double down ? $"↓ {down:0} Mbps" : null, Value("업로드") is double up ? $"↑ {up:0} Mbps" : null],
        };
        // Missing readings are left out; if none remain, the plain caption is used.
        var text = string.Join("  ·  ", parts.Where(p => !string.IsNullOrEmpty(p)));
        return text.Length > 0 ? text : caption;

        // Only finite metric values count as readings.
        double? Value(string label) => step.Metrics?.FirstOrDefault(m => m.Label == label && double.IsFinite(m.Value))?.Value;
        string? Errs(string label) => Value(label) is double count ? $"오류 {count:0}건" : null;
    }

    // What each test is working on.
    string DeviceDescription(PcCheckStep step) => step.Item switch
    {
        "cpu"              => $"논리 프로세서 {CpuTopology.Logical().Count}개 전체 · 코어별 고정 · 정수 / SIMD / 행렬 / SHA / FFT",
        "memory"           => "가용 RAM 최대 확보 · 전체 스레드 · 32비트 워킹 / 블록 이동",
        "gpu" when GpuDevice(step) is { } device => device + " · 셰이더 부하 자동 보정 · 전체 픽셀 · 16개 버퍼 보존 검증",
        "gpu"              => "고성능 GPU 지정 · 셰이더 부하 자동 보정 · 전체 픽셀 · 16개 버퍼 보존 검증",
        "internal-network" => "매장 DB·모니터링 서버 직접 통신 · HTTPS 양방향 · 최대 60초",
        _                  => "Speedtest CLI · 외부 측정 서버 직접 통신 · 최대 120초",
    };

    /// <summary>
    /// Load items show elapsed over planned time. Network items map progress to a phase: below 40
    /// ping, below 70 download, below 100 upload, then done.
    /// </summary>
    string Phase(PcCheckStep step) => step.Item is "cpu" or "memory" or "gpu"
        ? ClockText(Metric(step, "실행 시간") ?? 0) + " / " + ClockText((_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(step.Item).TotalSeconds)
        : step.Progress < 40 ? "응답 확인" : step.Progress < 70 ? "다운로드 측정" : step.Progress < 100 ? "업로드 측정" : "전송 완료";

    /// <summary>
    /// Whole minutes and seconds, e.g. 125.7 s gives "02:05". Hours are folded into minutes.
    /// </summary>
    static string ClockText(double seconds) => $"{(int)seconds / 60:00}:{(int)seconds % 60:00}";

    /// <summary>
    /// Five stat tiles for the load item on screen, each reading through Metric so the latest
    /// series value fills any gap in the step.
    /// </summary>
    void Stats(Graphics g, PcCheckStep step)
    {
        (string Label, string Value, string Unit, Color Color)[] values = step.Item switch
        {
            "cpu" => [("CPU 사용률", Number(Metric(step, "CPU 사용률")), "%", Ink),
                ("연산 오류", Number(Metric(step, "연산 오류")), "건", ErrorColor(Metric(step, "연산 오류"))),
                ("최저 코어", Number(Metric(step, "최저 코어 사용률")), "%", Ink),
                ("5종 완료 스레드", Number(Metric(step, "전체 방식 완료 스레드")), "/ " + Number(Metric(step, "검증 스레드") ?? CpuTopology.Logical().Count), Ink),
                ("검증 횟수", Number(Metric(step, "검증 횟수")), "회", Ink)],
            "memory" => [("검사 영역", Number(Metric(step, "검사 영역") is double mib ? mib / 1024 : null), "GiB", Ink),
                ("메모리 오류", Number(Metric(step, "오류")), "건", ErrorColor(Metric(step, "오류"))),
                ("현재 패턴", Number(Metric(step, "현재 패턴")), "/ 6", Ink),
                ("완료 사이클", Number(Metric(step, "완료 사이클")), "회", Ink),
                ("검증량", Number(Metric(step, "검증 데이터") is double verified ? verified / 1024 : null), "GiB", Ink)],
            _ => [("렌더 FPS", Number(Metric(step, "렌더 FPS") ?? Metric(step, "평균 렌더")), "FPS", Ink),
                ("픽셀·API 오류", Number(Metric(step, "픽셀·API 오류")), "건", ErrorColor(Metric(step, "픽셀·API 오류"))),
                ("보존 검증 버퍼", Number(Metric(step, "보존 검증 버퍼")), "/ 16", Ink),
                ("셰이더 처리량", Number(Metric(step, "셰이더 처리량")), "G/초", Ink),
                ("셰이더 부하", Metric(step, "셰이더 배수") is double m ? Number(m) + "×" : "—", "", Ink)],
        };
        for (var index = 0; index < values.Length; index++)
        {
            var v = values[index];
            // Tiles are 210.4 px apart and 198.4 px wide, leaving a 12 px gap.
            var x = 772 + index * 210.4f;
            Stat(g, x, 342, 198.4f, v.Label, v.Value, v.Unit, v.Color);
        }
    }

    /// <summary>
    /// CPU shows temperature and usage (capped at 100); GPU shows temperature and render FPS with
    /// an automatic scale.
    /// </summary>
    void ComputePanel(Graphics g, PcCheckStep step)
    {
        var cpu = step.Item == "cpu";
        Chart(g, new(772, 461, 1040, 197), cpu ? "CPU 온도" : "GPU 온도", cpu ? "CPU 온도 변화" : "GPU 온도 변화", "°C", Red);
        Chart(g, new(772, 674, 1040, 197), cpu ? "CPU 사용률" : "렌더 FPS", cpu ? "CPU 사용률" : "GPU 렌더 성능", cpu ? "%" : "FPS", Blue, cpu ? 100 : null);
        TemperatureSummary(g, step);
    }

    /// <summary>
    /// Shows the current pattern with its progress, the verified-data chart, and a six-row list of
    /// patterns marked done, running or waiting.
    /// </summary>
    void MemoryPanel(Graphics g, PcCheckStep step)
    {
        // Completed patterns wrap every six, so 9 completed shows 3 done in this cycle.
        var completed = (int)(Metric(step, "완료 패턴") ?? 0) % 6;
        // The current pattern is 1-based in the metric and is clamped to 0..5 so it always indexes
        // MemoryPatterns.Names.
        var current = Math.Clamp((int)(Metric(step, "현재 패턴") ?? 1) - 1, 0, 5);
        // The pattern card on the left; the check list card follows on the right.
        Card(g, 772, 461, 644, 103, Color.FromArgb(19, 22, 28), Line, 16);
        TextAt(g, $"패턴 {current + 1}   {MemoryPatterns.Names[current]}", 792, 482, 17, Muted, bold: true);
        TextAt(g, Number(Metric(step, "완료 사이클")) + "회차 완료", 1220, 482, 16, Dim, width: 174, right: true);
        Bar(g, 792, 529, 602, 7, step.Progress, Red, true);
        Chart(g, new(772, 581, 644, 287), "검증 데이터", "메모리 검증량 · 시간 경과", "MiB", Blue);
        Card(g, 1432, 461, 380, 407, Color.FromArgb(19, 22, 28), Line, 16);
        TextAt(g, "검사 항목", 1454, 483, 16, Muted, bold: true); TextAt(g, $"{completed}개 완료", 1660, 483, 14, Dim, width: 130, right: true); Rule(g, 1433, 522, 1811, 522);
        // Rows before the completed count are green, the current row red and the rest dim.
        for (var pattern = 0; pattern < 6; pattern++)
        {
            var y = 532 + pattern * 54; var state = pattern < completed ? "passed" : pattern == current ? "running" : "waiting"; var color = pattern < completed ? Green : pattern == current ? Red : Dim;
            StatusCircle(g, 1453, y + 13, 23, color, state, "");
            TextAt(g, MemoryPatterns.Names[pattern], 1490, y + 12, 16, pattern <= current ? Ink : Dim, bold: true, width: 208);
            TextAt(g, pattern < completed ? "완료" : pattern == current ? "검사 중" : "대기", 1710, y + 13, 13, color, width: 80, right: true);
            if (pattern < 5) Rule(g, 1453, y + 50, 1790, y + 50);
        }
        TemperatureSummary(g, step);
    }

    /// <summary>
    /// Ping, download and upload tiles, a throughput gauge, three item-specific tiles and the
    /// progress chart.
    /// </summary>
    void NetworkPanel(Graphics g, PcCheckStep step)
    {
        var ping = Metric(step, "평균 핑"); var download = Metric(step, "다운로드"); var upload = Metric(step, "업로드");
        Stat(g, 772, 342, 338, "핑 · 서버 응답", Number(ping), "ms", Green); Stat(g, 1123, 342, 338, "↓  다운로드", Number(download), "Mbps", Blue);
        Stat(g, 1474, 342, 338, "↑  업로드", Number(upload), "Mbps", upload is null ? Dim : Ink);
        Card(g, 772, 461, 380, 407, Color.FromArgb(19, 22, 28), Line, 16); TextAt(g, "네트워크 처리량", 795, 483, 17, Muted, bold: true);
        var arcRect = new RectangleF(819, 541, 286, 286);
        // The gauge spans 250 degrees from 145; progress × 2.5 maps 100% onto the full arc.
        using (var back = new Pen(Color.FromArgb(23, 255, 255, 255), 12) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(back, arcRect, 145, 250);
        if (step.Progress > 0)
        {
            using (var glow = new Pen(Color.FromArgb(25, Blue), 24) { StartCap = LineCap.Round, EndCap = LineCap.Round }) using (var pen = new Pen(Blue, 12) { StartCap = LineCap.Round, EndCap = LineCap.Round }) { g.DrawArc(glow, arcRect, 145, step.Progress * 2.5f); g.DrawArc(pen, arcRect, 145, step.Progress * 2.5f); }
        }
        // The gauge shows upload once an upload reading exists, otherwise download.
        TextAt(g, Number(upload ?? download), 810, 648, 56, Ink, bold: true, mono: true, width: 304, center: true); TextAt(g, "Mbps · " + (upload is null ? "다운로드" : "업로드"), 810, 723, 16, Dim, width: 304, center: true); TextAt(g, Phase(step), 810, 760, 18, Blue, bold: true, width: 304, center: true); TextAt(g, $"단계 진행률  {step.Progress}%", 810, 824, 14, Dim, width: 304, center: true);
        // External network shows jitter, packet loss and run time. The internal test shows DNS
        // time, answers and missed answers.
        if (step.Item == "external-network")
        {
            Stat(g, 1168, 461, 206, "지터", Number(Metric(step, "지터")), "ms", Ink); Stat(g, 1387, 461, 206, "패킷 손실", Number(Metric(step, "패킷 손실")), "%", ErrorColor(Metric(step, "패킷 손실"))); Stat(g, 1606, 461, 206, "실행 시간", Number(Metric(step, "실행 시간")), "초", Ink);
        }
        else
        {
            Stat(g, 1168, 461, 206, "DNS 조회", Number(Metric(step, "DNS 조회")), "ms", Ink); Stat(g, 1387, 461, 206, "응답 횟수", Number(Metric(step, "응답")), "회", Ink); Stat(g, 1606, 461, 206, "무응답", Number(Metric(step, "무응답")), "회", ErrorColor(Metric(step, "무응답")));
        }
        Chart(g, new(1168, 574, 644, 294), "진행률", "응답 → 다운로드 → 업로드", "%", Blue, 100);
        TemperatureSummary(g, step);
    }

    /// <summary>
    /// Four temperature readings taken from the step's own metrics only, never from the rolling
    /// series. A missing value is shown as not measurable.
    /// </summary>
    void TemperatureSummary(Graphics g, PcCheckStep step)
    {
        Card(g, 772, 887, 1040, 116, Color.FromArgb(19, 22, 28), Line, 16);
        string[] names = ["CPU 온도", "CPU 최고 온도", "GPU 온도", "GPU 최고 온도"];
        for (var index = 0; index < names.Length; index++)
        {
            var x = 792 + index * 257;
            var value = step.Metrics?.FirstOrDefault(m => m.Label == names[index])?.Value;
            TextAt(g, names[index], x, 903, 15, Muted, bold: true);
            TextAt(g, value is null ? "측정 불가" : Number(value) + " °C", x, 932, value is null ? 20 : 28, index < 2 ? Red : Blue, bold: true);
        }
        TextAt(g, "해당 테스트 중 관측한 최고 온도 · 센서 미지원/응답 없음은 측정 불가로 표시", 792, 978, 12, Dim);
    }

    /// <summary>
    /// Plots one series from the on-screen step's Samples against elapsed seconds, with three grid
    /// lines and time labels. The key chooses the CPU or GPU temperature, progress, or the general
    /// Value field.
    /// </summary>
    void Chart(Graphics g, RectangleF box, string key, string title, string unit, Color color, double? ceiling = null)
    {
        Card(g, box.X, box.Y, box.Width, box.Height, Color.FromArgb(19, 22, 28), Line, 16);
        // The chart belongs to the item on screen.
        var onScreen = _report.Steps[Math.Min(_current, _report.Steps.Length - 1)];
        var samples = onScreen.Samples ?? [];
        // Points are only used for the scale; the curve itself is drawn from the samples below so
        // gaps can be kept.
        double[] points = [.. samples.Select(s => key switch { "CPU 온도" => s.CpuTemperatureC, "GPU 온도" => s.GpuTemperatureC, "진행률" => (double?)s.Progress, _ => s.Value }).Where(v => v.HasValue).Select(v => v!.Value)];
        // At least 1 s so the x mapping never divides by zero.
        var totalSeconds = Math.Max(1, samples.LastOrDefault()?.Seconds ?? 0);
        TextAt(g, title, box.X + 20, box.Y + 17, 17, Muted, bold: true); TextAt(g, "테스트 시작부터 경과 시간", box.X + 20, box.Y + 43, 12, Dim);
        TextAt(g, (samples.Length > 0 ? Number(key switch { "CPU 온도" => samples[^1].CpuTemperatureC, "GPU 온도" => samples[^1].GpuTemperatureC, "진행률" => samples[^1].Progress, _ => samples[^1].Value }) : "—") + " " + unit, box.Right - 255, box.Y + 19, 22, Ink, bold: true, mono: true, width: 233, right: true);
        var plot = new RectangleF(box.X + 22, box.Y + 77, box.Width - 78, box.Height - 107);
        // With no ceiling, the top is 15% above the peak but at least 100 for temperatures and 1
        // otherwise. An FPS peak of 195 gives 224.25.
        var max = ceiling ?? Math.Max(key.EndsWith("온도") ? 100 : 1, points.Length > 0 ? points.Max() * 1.15 : 0);
        // Grid lines at the top, middle and bottom, labelled max, max/2 and 0.
        for (var line = 0; line < 3; line++) { var y = plot.Y + plot.Height * line / 2f; Rule(g, plot.X, y, plot.Right, y); TextAt(g, Compact(max * (1 - line / 2.0)), plot.Right + 9, y - 7, 11, Dim, mono: true); }
        if (points.Length == 0) TextAt(g, key.EndsWith("온도") ? "온도 센서 확인 중 · 미지원 시 측정 불가" : "측정값 수집 중", plot.X, plot.Y + plot.Height / 2 - 8, 15, Dim, width: plot.Width, center: true);
        else
        {
            using var glow = new Pen(Color.FromArgb(20, color), 7); using var pen = new Pen(color, 2) { LineJoin = LineJoin.Round }; using var fill = new SolidBrush(color);
            // A missing reading or a sensor gap breaks the curve.
            PointF? previous = null;
            foreach (var sample in samples)
            {
                // A recorded sensor gap for the charted temperature starts a new segment.
                if ((key == "CPU 온도" && sample.CpuGapBefore) || (key == "GPU 온도" && sample.GpuGapBefore)) previous = null;
                var v = key switch { "CPU 온도" => sample.CpuTemperatureC, "GPU 온도" => sample.GpuTemperatureC, "진행률" => (double?)sample.Progress, _ => sample.Value };
                if (v is not double y) { previous = null; continue; }
                // x is the share of total time across the plot; y is clamped to the plot, so
                // values above max sit on the top edge.
                var current = new PointF(plot.X + (float)(sample.Seconds / totalSeconds) * plot.Width, plot.Bottom - (float)Math.Clamp(y / max, 0, 1) * plot.Height);
                // A point with no previous point is drawn as a small dot, so isolated readings
                // stay visible.
                if (previous is { } start) { g.DrawLine(glow, start, current); g.DrawLine(pen, start, current); } else g.FillEllipse(fill, current.X - 2, current.Y - 2, 4, 4);
                previous = current;
            }
        }
        // Time labels at the start, the middle and the end of the elapsed span.
        TextAt(g, "00:00", plot.X, box.Bottom - 21, 11, Dim); TextAt(g, ClockText(totalSeconds / 2), plot.X + plot.Width / 2 - 20, box.Bottom - 21, 11, Dim); TextAt(g, ClockText(totalSeconds), plot.Right - 45, box.Bottom - 21, 11, Dim);
    }

    /// <summary>
    /// 1500 gives "1.5k" and 2,400,000 gives "2.4m".
    /// </summary>
    static string Compact(double value) => value >= 1_000_000 ? (value / 1_000_000).ToString("0.#") + "m" : value >= 1000 ? (value / 1000).ToString("0.#") + "k" : value.ToString("0.#");
    /// <summary>
    /// No reading is dim, any error is amber, and zero errors are green.
    /// </summary>
    static Color ErrorColor(double? errors) => errors is null ? Dim : errors.Value > 0 ? Amber : Green;

    /// <summary>
    /// A 96 px tile with a label, a value and an optional unit at the right.
    /// </summary>
    void Stat(Graphics g, float x, float y, float w, string label, string value, string unit, Color color)
    {
        Card(g, x, y, w, 96, Color.FromArgb(22, 25, 32), Line, 16); TextAt(g, label, x + 18, y + 17, 15, Dim);
        // Values longer than nine characters drop to a smaller font. The value width leaves room
        // for the unit when there is one.
        var size = value.Length > 9 ? 23f : 29f; TextAt(g, value, x + 18, y + 47, size, color, bold: true, mono: value is not ("정수 연산" or "쓰기 / 읽기"), width: w - (unit.Length > 0 ? 70 : 36));
        if (unit.Length > 0) TextAt(g, unit, x + w - 60, y + 59, 13, Dim, width: 43, right: true);
    }

    /// <summary>
    /// Waiting circles get a grey ring, passed ones a green fill with a check mark, and running
    /// ones a spinning arc. All but passed show the given number.
    /// </summary>
    void StatusCircle(Graphics g, float x, float y, float d, Color color, string status, string number)
    {
        using (var pen = new Pen(status == "waiting" ? Color.FromArgb(61, 67, 80) : Color.FromArgb(75, color), 2)) g.DrawEllipse(pen, x, y, d, d);
        if (status == "passed")
        {
            using var fill = new SolidBrush(Green); g.FillEllipse(fill, x, y, d, d); using var pen = new Pen(Ink, d > 30 ? 2.5f : 2) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(pen, [new PointF(x + d * .27f, y + d * .51f), new PointF(x + d * .45f, y + d * .68f), new PointF(x + d * .75f, y + d * .33f)]);
            return;
        }
        else if (status == "running")
        {
            using var pen = new Pen(color, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The arc turns 220 degrees per second and covers 275 degrees.
            g.DrawArc(pen, x, y, d, d, (float)(Motion * 220 % 360), 275);
        }
        TextAt(g, number, x, y + 8, 16, color, bold: true, mono: true, width: d, center: true);
    }

    /// <summary>
    /// Progress ring from 12 o'clock, clamped to 0..100, with the percentage centred.
    /// </summary>
    void Ring(Graphics g, float x, float y, float d, int progress, Color color)
    {
        var rect = new RectangleF(x + 4.5f, y + 4.5f, d - 9, d - 9);
        using (var back = new Pen(Color.FromArgb(24, 255, 255, 255), 9)) g.DrawEllipse(back, rect);
        // 360 × progress / 100, so 25% sweeps 90 degrees.
        var sweep = 360f * Math.Clamp(progress, 0, 100) / 100;
        if (sweep > 0)
        {
            using var glow = new Pen(Color.FromArgb(28, color), 19.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round }; using var pen = new Pen(color, 9) { StartCap = LineCap.Round, EndCap = LineCap.Round }; g.DrawArc(glow, rect, -90, sweep); g.DrawArc(pen, rect, -90, sweep);
        }
        var percent = Math.Clamp(progress, 0, 100).ToString();
        var numberWidth = g.MeasureString(percent, _visuals.TextFont(32, true, true), PointF.Empty, StringFormat.GenericTypographic).Width;
        var suffixWidth = g.MeasureString("%", _visuals.TextFont(14, false, true), PointF.Empty, StringFormat.GenericTypographic).Width;
        // Centres the number and the % sign together, with a 3 px gap measured from the fonts
        // actually used.
        var left = x + (d - numberWidth - 3 - suffixWidth) / 2;
        TextAt(g, percent, left, y + d / 2 - 25, 32, Ink, bold: true, mono: true);
        TextAt(g, "%", left + numberWidth + 3, y + d / 2 - 11, 14, Dim, mono: true);
        TextAt(g, "진행률", x, y + d / 2 + 13, 12, Dim, width: d, center: true);
    }

    /// <summary>
    /// A rounded, tinted label with centred text.
    /// </summary>
    void Pill(Graphics g, string label, float x, float y, float width, Color color)
    {
        Card(g, x, y, width, 29, Color.FromArgb(21, color), Color.Transparent, 14); TextAt(g, label, x, y + 6, 14, color, bold: true, width: width, center: true);
    }

    /// <summary>
    /// Display label for each status; any unknown status shows as waiting.
    /// </summary>
    static string StatusLabel(string status) => status switch { "passed" => "정상", "running" => "점검 중", "failed" => "오류", "warning" => "주의", "unsupported" => "측정 불가", "cancelled" => "중단", _ => "대기" };

    /// <summary>
    /// Draws single-line text that trims with an ellipsis. With no width given, the box runs to the
    /// right edge of the 1920 design, and its height is 1.5 times the font size.
    /// </summary>
    void TextAt(Graphics g, string text, float x, float y, float size, Color color, bool bold = false, bool mono = false, float width = 0, bool right = false, bool center = false)
    {
        var font = _visuals.TextFont(size, bold, mono);
        using var brush = new SolidBrush(color);
        using StringFormat format = new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter, Alignment = right ? StringAlignment.Far : center ? StringAlignment.Center : StringAlignment.Near };
        g.DrawString(text, font, brush, new RectangleF(x, y, width > 0 ? width : 1920 - x, size * 1.5f), format);
    }

    /// <summary>
    /// Draws a one-pixel line in the shared Line colour.
    /// </summary>
    static void Rule(Graphics g, float x, float y, float right, float bottom)
    {
        using var pen = new Pen(Line); g.DrawLine(pen, x, y, right, bottom);
    }

    /// <summary>
    /// The corner diameter is capped by the smaller side. A bar filled to 3 px of 5 px height gets
    /// 3 px corners instead of overlapping arcs.
    /// </summary>
    static GraphicsPath RoundRect(float x, float y, float w, float h, float radius)
    {
        var path = new GraphicsPath(); var diameter = Math.Min(radius * 2, Math.Min(w, h));
        path.AddArc(x, y, diameter, diameter, 180, 90); path.AddArc(x + w - diameter, y, diameter, diameter, 270, 90); path.AddArc(x + w - diameter, y + h - diameter, diameter, diameter, 0, 90); path.AddArc(x, y + h - diameter, diameter, diameter, 90, 90); path.CloseFigure(); return path;
    }

    /// <summary>
    /// A filled rounded rectangle with a border; a null border uses Line.
    /// </summary>
    static void Card(Graphics g, float x, float y, float w, float h, Color fill, Color? border = null, float radius = 16)
    {
        using var path = RoundRect(x, y, w, h, radius); using var brush = new SolidBrush(fill); using var pen = new Pen(border ?? Line); g.FillPath(brush, path); g.DrawPath(pen, path);
    }

    /// <summary>
    /// A track plus a fill clamped to 0..100 percent; at zero nothing is filled. With shine, a
    /// gleam band crosses the filled part every two seconds.
    /// </summary>
    void Bar(Graphics g, float x, float y, float w, float h, int progress, Color color, bool shine = false)
    {
        Card(g, x, y, w, h, Color.FromArgb(26, 255, 255, 255), Color.Transparent, h / 2); var fill = w * Math.Clamp(progress, 0, 100) / 100; if (fill <= 0) return;
        using var path = RoundRect(x, y, fill, h, h / 2); using var brush = new SolidBrush(color); g.FillPath(brush, path);
        if (shine)
        {
            // The gleam is clipped to the fill and its phase runs from 0 to 1 over two seconds of
            // Motion.
            var state = g.Save(); g.SetClip(path, CombineMode.Intersect); var phase = (float)(Motion % 2 / 2);
            using var gleam = new LinearGradientBrush(new RectangleF(x - 130 + phase * (w + 130), y, 130, h), Color.Transparent, Color.Transparent, 0f) { InterpolationColors = new ColorBlend { Colors = [Color.Transparent, Color.FromArgb(95, 255, 255, 255), Color.Transparent], Positions = [0, .5f, 1] } };
            g.FillRectangle(gleam, x - 130 + phase * (w + 130), y, 130, h); g.Restore(state);
        }
    }

    /// <summary>
    /// A radial gradient from the given colour at the centre to transparent at the edge of the
    /// ellipse.
    /// </summary>
    static void Glow(Graphics g, RectangleF rect, Color color)
    {
        using var path = new GraphicsPath(); path.AddEllipse(rect); using var brush = new PathGradientBrush(path) { CenterColor = color, SurroundColors = [Color.Transparent] }; g.FillPath(brush, path);
    }

    // One representative result per finished item, for the UI preview only;
    // not a live measurement.
    static PcCheckStep Finished(string item) => item switch
    {
        "cpu" => new(item, "passed", "16/16개 스레드 5종 검증 완료 · 평균 CPU 사용률 100%", 100,
            [new("평균 CPU 사용률", 99.7, "%"), new("연산 오류", 0, "건")]),
        "memory" => new(item, "passed", "28,672 MiB · 6종 쓰기·정/역방향 대조 · 1회차 완료", 100,
            [new("검사 영역", 28672, "MiB"), new("오류", 0, "건")]),
        "gpu" => new(item, "passed", "NVIDIA GeForce RTX 4060/PCIe/SSE2 · 셰이더 64배(픽셀당 4,096회)", 100,
            [new("셰이더 배수", 64, "배"), new("픽셀·API 오류", 0, "건")]),
        _ => new(item, "passed", "측정 완료", 100, [new("다운로드", 912.4, "Mbps"), new("업로드", 845.1, "Mbps")]),
    };

    /// <summary>
    /// Preview only. Marks earlier items as finished with sample results, makes the chosen item
    /// running with sample metrics and 61 samples, and fills the rolling series. It throws for an
    /// item not in PcCheckPolicy.Items.
    /// </summary>
    internal void SetPreviewItem(string item)
    {
        if (!_preview) return;
        var index = Array.IndexOf(PcCheckPolicy.Items, item);
        if (index < 0) throw new ArgumentException("알 수 없는 미리보기 항목", nameof(item));
        _current = index; _series.Clear();
        // Fixed sample progress per item, so each preview shows a partly done state.
        var progress = item switch { "cpu" => 64, "memory" => 50, "gpu" => 38, _ => 70 };
        // Elapsed time matches the progress: a 20 s item at 64% shows 12.8 s.
        var elapsed = (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(item).TotalSeconds * progress / 100;
        PcCheckMetric[] metrics = item switch
        {
            "cpu" => [new("검증 횟수", 582450, "회"), new("연산 오류", 0, "건"), new("실행 시간", elapsed, "초"), new("CPU 사용률", 99.2, "%"), new("평균 CPU 사용률", 98.7, "%"), new("최저 코어 사용률", 98.9, "%"), new("검증 스레드", CpuTopology.Logical().Count, "개"), new("전체 방식 완료 스레드", CpuTopology.Logical().Count, "개")],
            "memory" => [new("검사 영역", 18432, "MiB"), new("오류", 0, "건"), new("실행 시간", elapsed, "초"), new("현재 패턴", 4, "번"), new("완료 패턴", 9, "개"), new("완료 사이클", 1, "회"), new("워킹 비트 검증", 32, "/ 32"), new("검증 데이터", 74250, "MiB")],
            "gpu" => [new("렌더 FPS", 187, "FPS"), new("픽셀·API 오류", 0, "건"), new("검증 프레임", 21318, "회"), new("실행 시간", elapsed, "초"), new("보존 검증 버퍼", 16, "/ 16"), new("전체 픽셀 검사", 248, "회"), new("GPU 검사 버퍼", 126.6, "MiB"), new("셰이더 배수", 128, "배"), new("픽셀당 반복", 8192, "회"), new("셰이더 처리량", 1398.2, "G회/초")],
            "external-network" => [new("다운로드", 912.4, "Mbps"), new("평균 핑", 4, "ms"), new("지터", .8, "ms"), new("패킷 손실", 0, "%"), new("실행 시간", elapsed, "초")],
            _ => [new("다운로드", 912.4, "Mbps"), new("평균 핑", 4, "ms"), new("DNS 조회", 6, "ms"), new("응답", 8, "회"), new("무응답", 0, "회")],
        };
        // 61 samples from 0 to the elapsed time. Temperatures rise along an exponential curve with
        // a small sine ripple, and network values appear only in the second half.
        var samples = Enumerable.Range(0, 61).Select(i => new PcCheckSample(Math.Round(elapsed * i / 60, 2), progress * i / 60,
            42 + 36 * (1 - Math.Exp(-i / 10.0)) + 3 * Math.Sin(i / 4.0), 39 + 29 * (1 - Math.Exp(-i / 12.0)) + 2 * Math.Sin(i / 5.0),
            item switch { "cpu" => 98 + Math.Sin(i), "gpu" => 187 + 8 * Math.Sin(i), "memory" => i * 4096, _ => null },
            0, item.EndsWith("network") && i > 30 ? 912.4 : null)).ToArray();
        // Temperature metrics come from the generated samples, so the summary and the charts
        // agree.
        metrics =
        [
            .. metrics,
            new("CPU 온도", samples[^1].CpuTemperatureC!.Value, "°C"),
            new("CPU 최고 온도", samples.Max(s => s.CpuTemperatureC)!.Value, "°C"),
            new("GPU 온도", samples[^1].GpuTemperatureC!.Value, "°C"),
            new("GPU 최고 온도", samples.Max(s => s.GpuTemperatureC)!.Value, "°C"),
        ];
        // Total progress uses the same duration weighting as Update, with earlier items counted as
        // 100 and the rest as 0.
        _report = _report with
        {
            Message = "UI 미리보기 · 예시 데이터", StartedAtUtc = DateTime.UtcNow.AddSeconds(-75),
            Steps = [.. PcCheckPolicy.Items.Select((key, i) => i < index ? Finished(key) : new PcCheckStep(key, i == index ? "running" : "waiting", i == index && key == "gpu" ? "NVIDIA GeForce RTX 4060/PCIe/SSE2 · 셰이더 64배" : "UI 미리보기", i == index ? progress : 0, i == index ? metrics : null, i == index ? samples : null))],
            Progress = (int)(PcCheckPolicy.Items.Select((key, i) => (i < index ? 100 : i == index ? progress : 0) * (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(key).TotalSeconds).Sum() / PcCheckPolicy.Items.Sum(key => (_request.Durations ?? new PcCheckDurations(20, 20, 20)).For(key).TotalSeconds))
        };
        // Sixty series points per metric that end exactly at each metric's value, giving the
        // charts a curve that leads up to the shown numbers.
        for (var i = 0; i < 60; i++) { AddSample("진행률", progress * i / 59.0); foreach (var m in metrics) AddSample(m.Label, i == 59 ? m.Value : m.Label switch { "검증 횟수" => m.Value * Math.Pow(i / 59.0, 1.15), "검증 프레임" or "전체 픽셀 검사" => m.Value * i / 59.0, "렌더 FPS" when i >= 6 => 187 + Math.Sin(i * 1.7) * 8 + Math.Cos(i * .8) * 5, "렌더 FPS" => 35 + i * 21, _ => m.Value }); }
        Invalidate();
    }
}
