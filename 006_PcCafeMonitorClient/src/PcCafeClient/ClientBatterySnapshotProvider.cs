/*
 * Keeps an opt-in battery snapshot, gated by authorization, and refreshes it by running the
 * hardware probe executable in the background. Configure applies control messages by revision and
 * sets the epoch and a three-minute authorization window. Capture is polled by telemetry and never
 * waits: it returns the last stored snapshot, and starts Collect only when collection is enabled,
 * authorized, idle and due. Collect runs the probe with "--battery" and parses its JSON output
 * lines. Under the Gate lock, it stores the result only if its epoch and authorization are still
 * current.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ElbeDex;

namespace PcCafeClient;

internal static class ClientBatterySnapshotProvider
{
    /// <summary>
    /// Guards every static field below; Collect's finally block also takes it, so storing a result
    /// and clearing running happen atomically with respect to Configure and Capture.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static ClientBatterySnapshot? latest;
    private static string epoch = "";
    private static DateTime next;
    /// <summary>
    /// Each applied Configure call moves this three minutes ahead, so collection stops by itself if
    /// no control arrives within that time.
    /// </summary>
    private static DateTime authorizedUntil;
    /// <summary>
    /// Highest applied control revision.
    /// </summary>
    private static long revision;
    private static bool running;
    private static bool enabled;
    private static CancellationTokenSource? collecting;

    internal static void Configure(BatteryCollectionControl? control)
    {
        lock (Gate)
        {
            // Ignore stale controls reordered by queueing/reconnect.
            if (control is not null && control.Revision < revision)
                return;
            // A null control resets the revision to 0 and disables collection. An equal revision
            // is applied again, which renews the authorization window.
            revision = control?.Revision ?? 0;
            // Enabling needs an epoch that is a GUID in 32-hex-digit "N" form; otherwise the epoch
            // becomes empty.
            bool nextEnabled = control?.Enabled == true && Guid.TryParseExact(control.Epoch, "N", out _);
            string nextEpoch = nextEnabled ? control!.Epoch : "";
            if (enabled != nextEnabled || epoch != nextEpoch)
            {
                collecting?.Cancel();
                latest = null; // a new authorization epoch must start with a fresh probe
                // The first probe of a new epoch waits 5 to 45 seconds, since Next's upper bound
                // is exclusive.
                next = DateTime.UtcNow.AddSeconds(Random.Shared.Next(5, 46));
                epoch = nextEpoch;
            }
            enabled = nextEnabled;
            authorizedUntil = nextEnabled ? DateTime.UtcNow.AddMinutes(3) : DateTime.MinValue;
        }
    }

    /// <summary>Never performs a hardware query in the native telemetry path.</summary>
    internal static ClientBatterySnapshot? Capture()
    {
        lock (Gate)
        {
            if (!enabled || DateTime.UtcNow >= authorizedUntil)
            {
                collecting?.Cancel();
                latest = null;
                return null;
            }
            // Schedules the following run 15 minutes plus 0 to 60 seconds after this one starts.
            if (!running && DateTime.UtcNow >= next)
            {
                running = true;
                next = DateTime.UtcNow.AddMinutes(15).AddSeconds(Random.Shared.Next(0, 61));
                collecting = new CancellationTokenSource();
                // The task gets its own copies of the epoch and token, so its final check compares
                // against what was current when it started.
                string runEpoch = epoch;
                CancellationTokenSource cancellation = collecting;
                _ = Task.Run(() => Collect(runEpoch, cancellation));
            }
            return latest;
        }
    }

    private static async Task Collect(string runEpoch, CancellationTokenSource cancellation)
    {
        ClientBatterySnapshot? result = null;
        Semaphore? semaphore = null;
        bool acquired = false;
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Short kernel wait, no retry queue: battery collection is opt-in and opportunistic.
            semaphore = new Semaphore(1, 1, @"PcCafePeripheralBatteryProbe");
            // Zero timeout, so this never blocks. If another process holds the semaphore, result
            // stays null, and the finally block stores null if the run is still authorized.
            acquired = semaphore.WaitOne(0);
            if (!acquired)
                return;

            string executable = HardwareProbeRuntime.GetExecutablePath();
            if (!File.Exists(executable))
            {
                // Resolve returns an empty path when no verified probe is available, and
                // File.Exists is false for it.
                result = new ClientBatterySnapshot(DateTime.UtcNow, Array.Empty<BatteryDevice>(), "unavailable", runEpoch);
                return;
            }

            using Process process = new()
            {
                StartInfo = new ProcessStartInfo(executable, "--battery")
                {
                    WorkingDirectory = Path.GetDirectoryName(executable)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            if (!process.Start())
                return;
            // Setting the priority can throw, for example if the process has already exited; the
            // probe still runs.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

            // Each stdout line is parsed as a separate snapshot, and the last valid one wins.
            // Reading stops after 262144 characters in total, with newlines not counted.
            Task stdoutTask = Task.Run(async () =>
            {
                int characters = 0;
                while (true)
                {
                    string? line = await process.StandardOutput.ReadLineAsync();
                    if (line is null)
                        break;
                    characters += line.Length;
                    if (characters > 262144)
                        break;
                    try
                    {
                        ClientBatterySnapshot? snapshot = BatteryValidation.Normalize(
                            JsonSerializer.Deserialize<ClientBatterySnapshot>(line, Json));
                        if (snapshot is not null)
                            result = snapshot with { CollectionEpoch = runEpoch };
                    }
                    catch (JsonException) { }
                }
            });
            // Stderr is drained so the child cannot stall on a full pipe; its text is not used.
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            // Fires on a cancel from Configure or Capture, or after 10 seconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            bool canceled = false;
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                canceled = true;
                try { process.Kill(entireProcessTree: true); } catch { }
            }
            // If the readers take longer than 2 seconds, WaitAsync throws TimeoutException. The
            // outer catch then keeps any snapshot already parsed.
            await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // On a timeout or cancel, status is "timeout" if nothing was parsed, else "partial". A
            // nonzero exit gives "unavailable" or "partial". Exit code 0 keeps the parsed result,
            // which is null if no line was valid.
            if (canceled)
            {
                result = result is null
                    ? new ClientBatterySnapshot(DateTime.UtcNow, Array.Empty<BatteryDevice>(), "timeout", runEpoch)
                    : result with { Status = "partial" };
            }
            else if (process.ExitCode != 0)
            {
                result = result is null
                    ? new ClientBatterySnapshot(DateTime.UtcNow, Array.Empty<BatteryDevice>(), "unavailable", runEpoch)
                    : result with { Status = "partial" };
            }
        }
        catch
        {
            result ??= new ClientBatterySnapshot(DateTime.UtcNow, Array.Empty<BatteryDevice>(), "unavailable", runEpoch);
        }
        finally
        {
            if (acquired) semaphore?.Release();
            semaphore?.Dispose();
            lock (Gate)
            {
                // An older canceled probe must not overwrite a newer authorization epoch.
                if (!cancellation.IsCancellationRequested && enabled && epoch == runEpoch && DateTime.UtcNow < authorizedUntil)
                    latest = result;
                running = false;
                if (ReferenceEquals(collecting, cancellation)) collecting = null;
                // Disposed under the lock only after collecting is cleared, so Configure and
                // Capture cannot reach this source.
                cancellation.Dispose();
            }
        }
    }
}
