/*
 * Runs the GPU probe in a child copy of this executable and turns its output into one PcCheckStep.
 * RunAsync starts the child with --gpu-worker and a whole-second duration, sends the start line,
 * and hands standard output to PumpAsync. PumpAsync forwards progress until a result arrives, the
 * stream ends, the deadline passes or the child goes silent; EndAsync then closes standard input
 * and waits, killing if needed. The child side, RunChild, checks its arguments and handshake, arms
 * StartGuard, runs GpuProbe.Run and writes each step as kind, a space and JSON, the format Parse
 * reads back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ElbeDex;

namespace PcCafePcCheck;

internal static class GpuWorker
{
    internal const string Argument = "--gpu-worker";
    internal const string StartSignal = "start";
    /// <summary>
    /// The child's lifetime is duration plus all five allowances, while the parent's read deadline
    /// is duration plus the first two. For 60 seconds the parent stops reading at 78 seconds and
    /// may wait up to 7 more in EndAsync; the child ends itself at 85.
    /// </summary>
    internal static readonly TimeSpan PrepareAllowance = TimeSpan.FromSeconds(12);
    internal static readonly TimeSpan FinishMargin = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan KillWait = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan HandshakeLimit = TimeSpan.FromSeconds(10);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    internal static int RunChild(string[] args)
    {
        // Exit code 2 means bad arguments: exactly the flag and a seconds value are expected.
        // NumberStyles.None rejects signs, spaces and separators, and the value must lie in 1 to
        // 3600.
        if (args.Length != 2 ||
            !int.TryParse(
                args[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var seconds) ||
            seconds is < 1 or > 3600)
        {
            return 2;
        }

        var duration = TimeSpan.FromSeconds(seconds);
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var handshake = input.ReadLineAsync();
        // A closed pipe yields null, which fails the handshake with exit code 3, as does any other
        // text or a 10-second wait.
        if (!handshake.Wait(HandshakeLimit) || handshake.Result != StartSignal)
        {
            return 3;
        }

        // Arming the guard before the handshake would let its thread compete for the start line.
        StartGuard(input, duration + PrepareAllowance + FinishMargin + ExitWait + KillWait);
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n"
        };
        var gate = new object();

        // The lock keeps a progress line and the result line from interleaving, whatever thread
        // the callback runs on. AutoFlush sends each line to the parent as soon as it is written.
        void Write(string kind, PcCheckStep step)
        {
            lock (gate)
            {
                output.WriteLine(kind + " " + JsonSerializer.Serialize(step, PcCheckPolicy.Json));
            }
        }

        try
        {
            Write(
                "result",
                GpuProbe.Run(
                    duration,
                    step => Write("progress", step),
                    CancellationToken.None,
                    duration + PrepareAllowance));
            return 0;
        }
        catch (Exception error)
        {
            // Any exception still yields a result line (a failed step at 100), so the parent reads
            // a result rather than only an exit code.
            Write(
                "result",
                new PcCheckStep(
                    "gpu",
                    "failed",
                    "GPU 검사 오류: " + error.Message,
                    100));
            return 1;
        }
    }

    private static void StartGuard(TextReader input, TimeSpan lifetime)
    {
        var parent = new Thread(() =>
        {
            try
            {
                var sink = new char[64];
                // Drains and discards standard input. Read returns 0 once the parent closes its
                // end or exits, and an IOException from a broken pipe leads to the same exit.
                while (input.Read(sink, 0, sink.Length) > 0)
                {
                }
            }
            catch (IOException)
            {
            }

            // TerminateProcess ends the process at once without running finally blocks, so no work
            // on another thread can keep the child alive. Code 3 here is also the
            // handshake-failure code.
            TerminateProcess(GetCurrentProcess(), 3);
        })
        {
            IsBackground = true,
            Name = "GPU worker parent pipe"
        };
        parent.Start();

        var timer = new Thread(() =>
        {
            Thread.Sleep(lifetime);
            TerminateProcess(GetCurrentProcess(), 4);
        })
        {
            IsBackground = true,
            Name = "GPU worker lifetime"
        };
        timer.Start();
    }

    internal static async Task<PcCheckStep> RunAsync(
        TimeSpan duration,
        Action<PcCheckStep> progress,
        CancellationToken ct)
    {
        var executable = Environment.ProcessPath ??
            throw new InvalidOperationException("점검 프로그램 경로를 찾지 못했습니다.");
        using var preference = GpuPreference.HighPerformance(executable);
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add(Argument);
        // Rounded up to whole seconds, so 2.1 seconds becomes 3.
        startInfo.ArgumentList.Add(((int)Math.Ceiling(duration.TotalSeconds)).ToString(CultureInfo.InvariantCulture));
        using var process = Process.Start(startInfo) ??
            throw new InvalidOperationException("GPU 검사 프로세스를 시작하지 못했습니다.");

        // Ignores the exceptions Process.Kill throws when the process has already exited or cannot
        // be terminated.
        void Kill()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception error) when (
                error is InvalidOperationException or Win32Exception)
            {
            }
        }

        // The child waits for the start line before probing, so the ChildProcessJob is in place
        // before GPU work begins.
        using var job = new ChildProcessJob(process, "GPU 검사");
        process.StandardInput.WriteLine(StartSignal);
        process.StandardInput.Flush();
        PcCheckStep step;
        try
        {
            step = await PumpAsync(
                process.StandardOutput,
                progress,
                duration + PrepareAllowance + FinishMargin,
                SilenceLimit,
                Kill,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await EndAsync(process, Kill).ConfigureAwait(false);
            throw;
        }

        if (!await EndAsync(process, Kill).ConfigureAwait(false))
        {
            step = PcCheckPolicy.InterruptStep(
                       step,
                       "failed",
                       "GPU 검사 프로세스가 종료되지 않아 다음 검사로 넘어갑니다. 그래픽 드라이버 멈춤 가능성이 있습니다.") with
                       { FailureCode = "gpu-unresponsive" };
        }

        // Status still running means output ended with no result line, so PumpAsync returned the
        // last progress step. The exit code is then added to the failure as eight hex digits; for
        // example, -1 is shown as 0xFFFFFFFF.
        if (step.Status != "running")
        {
            return step;
        }

        var code = process.HasExited ? "0x" + ((uint)process.ExitCode).ToString("X8") : "알 수 없음";
        return PcCheckPolicy.InterruptStep(
            step,
            "failed",
            "GPU 검사 프로세스가 결과 없이 종료되었습니다(종료 코드 " + code + "). 그래픽 드라이버 오류일 수 있습니다.");
    }

    private static async Task<bool> EndAsync(Process process, Action kill)
    {
        try
        {
            // Closing standard input gives the child's guard thread end of stream, which makes the
            // child terminate itself.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
        }

        using (var wait = new CancellationTokenSource(ExitWait))
        {
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Reached after ExitWait passes; returns false only if the process outlives a further
        // KillWait after the kill.
        kill();
        using var after = new CancellationTokenSource(KillWait);
        try
        {
            await process.WaitForExitAsync(after.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    internal static async Task<PcCheckStep> PumpAsync(
        TextReader output,
        Action<PcCheckStep> progress,
        TimeSpan deadline,
        TimeSpan silence,
        Action kill,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var last = new PcCheckStep("gpu", "running", "GPU 준비 중", 0);
        Task<string?>? pending = null;
        var deadlineBound = false;
        while (true)
        {
            pending ??= output.ReadLineAsync();
            var remaining = deadline - clock.Elapsed;
            // Each wait is the shorter of the silence limit and the time left, and deadlineBound
            // records which one applied. With deadline 78 s and silence 20 s, at 65 s elapsed the
            // wait is 13 s and expiry reports the time limit; at 10 s elapsed it is 20 s and
            // expiry reports silence.
            var wait = remaining < silence ? remaining : silence;
            deadlineBound = remaining <= silence;
            if (wait <= TimeSpan.Zero)
            {
                break;
            }

            using var delay = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delayTask = Task.Delay(wait, delay.Token);
            var completed = await Task.WhenAny(pending, delayTask).ConfigureAwait(false);
            delay.Cancel();
            // The child is killed before the cancellation exception leaves, and RunAsync then
            // reaps it.
            if (ct.IsCancellationRequested)
            {
                kill();
                ct.ThrowIfCancellationRequested();
            }

            if (completed != pending)
            {
                break;
            }

            // Any line, even one Parse rejects, restarts the silence wait.
            var line = await pending.ConfigureAwait(false);
            pending = null;
            if (line is null)
            {
                return last;
            }

            if (Parse(line) is not { } parsed)
            {
                continue;
            }

            if (parsed.Kind == "result")
            {
                return parsed.Step;
            }

            last = parsed.Step;
            progress(parsed.Step);
        }

        kill();
        var detail = deadlineBound
            ? "GPU 검사가 제한 시간 안에 끝나지 않아 중단했습니다."
            : $"GPU가 {silence.TotalSeconds:0}초 동안 응답하지 않아 GPU 검사를 중단했습니다. 그래픽 드라이버 멈춤 또는 드라이버 재설정(TDR) 가능성이 있습니다.";
        return PcCheckPolicy.InterruptStep(last, "failed", detail) with { FailureCode = "gpu-unresponsive" };
    }

    internal static (string Kind, PcCheckStep Step)? Parse(string line)
    {
        var separator = line.IndexOf(' ');
        // Rejects lines with no space or a leading space, so kind is never empty.
        if (separator <= 0)
        {
            return null;
        }

        var kind = line[..separator];
        if (kind is not ("progress" or "result"))
        {
            return null;
        }

        try
        {
            var step = JsonSerializer.Deserialize<PcCheckStep>(line.AsSpan(separator + 1), PcCheckPolicy.Json);
            // JSON null, or a step for any item other than gpu, is dropped like malformed JSON.
            return step is { Item: "gpu" } ? (kind, step) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
