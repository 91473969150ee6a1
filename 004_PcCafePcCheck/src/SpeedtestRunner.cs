/*
 * Runs the speedtest command-line tool as a hidden child process, passes each line of its standard
 * output and standard error to caller callbacks, and returns the exit code. RunAsync gets the
 * executable path from SpeedtestInstall.EnsureAsync, builds the start info, and hands both to
 * ExecuteAsync. ExecuteAsync starts the process, wraps it in a ChildProcessJob and reads both
 * streams at the same time while waiting for exit. Cancellation, a reader failure or leaving the
 * method kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using ElbeDex;

namespace PcCafePcCheck;

// INetworkTransport is declared once, in NetworkTransport.cs beside its implementation.

interface ISpeedtestRunner
{
    Task<int> RunAsync(Action<string> output, Action<string> error, CancellationToken ct);
}

sealed class SpeedtestRunner : ISpeedtestRunner
{
    internal static ProcessStartInfo StartInfo(string executable)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Asks for JSON output with progress updates at an interval of 1000.
        info.ArgumentList.Add("--format=json");
        info.ArgumentList.Add("--progress=yes");
        info.ArgumentList.Add("--progress-update-interval=1000");
        // Removes inherited proxy variables by case-insensitive name. ToArray copies the matching
        // keys first, because removing entries while enumerating the dictionary would throw.
        foreach (var key in info.Environment.Keys
            .Where(k => k.Equals("HTTP_PROXY", StringComparison.OrdinalIgnoreCase)
            || k.Equals("HTTPS_PROXY", StringComparison.OrdinalIgnoreCase)
            || k.Equals("ALL_PROXY", StringComparison.OrdinalIgnoreCase))
            .ToArray())
            info.Environment.Remove(key);
        return info;
    }

    public async Task<int> RunAsync(Action<string> output, Action<string> error, CancellationToken ct) =>
        await ExecuteAsync(StartInfo(await SpeedtestInstall.EnsureAsync(ct).ConfigureAwait(false)), output, error, ct).ConfigureAwait(false);

    internal static async Task<int> ExecuteAsync(ProcessStartInfo info, Action<string> output, Action<string> error, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var process = new Process { StartInfo = info };
        // Skips a process that has already exited and ignores InvalidOperationException and
        // Win32Exception, so cancellation, a failed reader and the finally block can each call it
        // safely.
        void Kill()
        {
            try
            {
                if (!process.HasExited) process.Kill(true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        if (!process.Start()) throw new IOException("Speedtest CLI를 시작하지 못했습니다.");
        // Registered only after Start, so a token cancelled at this point runs Kill at once on a
        // live process.
        using var registration = ct.Register(Kill);
        Task? outputTask = null;
        Task? errorTask = null;
        try
        {
        using var job = new ChildProcessJob(process, "Speedtest");
        // Closing stdin gives the child end-of-input, so it cannot block waiting for input.
        process.StandardInput.Close();
        async Task Read(StreamReader reader, Action<string> consume)
        {
            try { await ReadAsync(reader, consume, ct).ConfigureAwait(false); }
            catch { Kill(); throw; }
        }
        outputTask = Read(process.StandardOutput, output);
        errorTask = Read(process.StandardError, error);
        // Reading both pipes at the same time keeps a full, unread pipe from stalling the child.
        // ExitCode is read only after all three tasks finish.
        await Task.WhenAll(outputTask, errorTask, process.WaitForExitAsync(ct)).ConfigureAwait(false);
        return process.ExitCode;
        }
        finally
        {
            Kill();
            // Waits up to three seconds for the killed process to exit. Reader faults are then
            // swallowed, so the method's original result or exception is what surfaces.
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch (TimeoutException) { }
            foreach (var task in new[] { outputTask, errorTask })
                try { if (task is not null) await task.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Splits on '\n' and trims a trailing '\r'. For example, the chunk "a\r\nb" yields "a" and
    /// then, at end of stream, "b". Throws IOException once the total passes 2,097,152 characters
    /// or a single line passes 65,536.
    /// </summary>
    private static async Task ReadAsync(StreamReader reader, Action<string> consume, CancellationToken ct)
    {
        var buffer = new char[2048];
        var line = new StringBuilder();
        var total = 0;
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > 2 * 1024 * 1024) throw new IOException("Speedtest 출력 크기가 제한을 초과했습니다.");
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != '\n') { line.Append(buffer[i]); if (line.Length > 64 * 1024) throw new IOException("Speedtest 결과 행이 너무 깁니다."); continue; }
                consume(line.ToString().TrimEnd('\r')); line.Clear();
            }
        }
        if (line.Length > 0) consume(line.ToString());
    }
}
