using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace PcCafeClient;

/// <summary>
/// Keeps one hardware probe running in --serve mode: each Capture writes "capture" and reads the
/// block of name=value lines up to "snapshot-end". A probe that fails, exits or stays silent
/// past the response timeout is stopped, and no new one starts until the retry delay has passed.
/// </summary>
internal sealed class HardwareProbeSession : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<string> _resolve;
    private readonly TimeProvider _time;
    private readonly TimeSpan _responseTimeout;
    private readonly ProcessPriorityClass _priority;
    private readonly TimeSpan _retryDelay;
    private Process? _process;
    private Task<string?>? _pending;
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;
    private bool _disposed;

    public HardwareProbeSession(Func<string> resolve, TimeProvider? time, TimeSpan responseTimeout,
        ProcessPriorityClass priority, TimeSpan retryDelay)
    {
        _resolve = resolve;
        _time = time ?? TimeProvider.System;
        _responseTimeout = responseTimeout;
        _priority = priority;
        _retryDelay = retryDelay;
    }

    /// <summary>Why the last capture returned null; null after a successful one.</summary>
    public string? LastFailure { get; private set; }

    /// <summary>One block of probe output, or null when no probe could answer.</summary>
    public string? Capture(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HardwareProbeSession));
            ct.ThrowIfCancellationRequested();
            if (_process is { HasExited: true }) Stop();
            if (_process is null && !Start()) return null;
            try
            {
                _process!.StandardInput.WriteLine("capture");
                _process.StandardInput.Flush();
                var block = new StringBuilder();
                var started = _time.GetTimestamp();
                while (true)
                {
                    var remaining = _responseTimeout - _time.GetElapsedTime(started);
                    var line = _pending ??= _process.StandardOutput.ReadLineAsync();
                    if (remaining <= TimeSpan.Zero || !line.Wait((int)Math.Ceiling(remaining.TotalMilliseconds), ct))
                        return Fail($"no reply within {_responseTimeout.TotalSeconds:0} s");
                    _pending = null;
                    if (line.Result is null) return Fail("probe exited");
                    if (line.Result == "snapshot-end")
                    {
                        LastFailure = null;
                        return block.ToString();
                    }
                    block.Append(line.Result).Append('\n');
                }
            }
            catch (OperationCanceledException)
            {
                // The probe may still be writing this block; a later capture starts a fresh one.
                Stop();
                throw;
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or AggregateException)
            {
                return Fail(error.GetBaseException().Message);
            }
        }
    }

    private bool Start()
    {
        if (_time.GetUtcNow() < _retryAt) return false;
        string path;
        try { path = _resolve(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Fail(error.Message);
            return false;
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Fail("probe executable unavailable"); return false; }
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(path, "--serve")
            {
                WorkingDirectory = Path.GetDirectoryName(path)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            }
        };
        try { process.Start(); }
        catch (Win32Exception error)
        {
            process.Dispose();
            Fail(error.Message);
            return false;
        }
        try { process.PriorityClass = _priority; }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { }
        _process = process;
        return true;
    }

    private string? Fail(string reason)
    {
        Stop();
        LastFailure = reason;
        _retryAt = _time.GetUtcNow() + _retryDelay;
        return null;
    }

    private void Stop()
    {
        var process = _process;
        _process = null;
        _pending = null;
        if (process is null) return;
        try
        {
            // End of input ends serve mode; a probe that does not leave at once is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(1000)) process.Kill();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception) { }
        process.Dispose();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Stop();
        }
    }
}
