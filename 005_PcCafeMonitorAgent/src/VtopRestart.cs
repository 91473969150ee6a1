/*
 * Stops the Windows services and desktop programs of a game-manager install under one root folder,
 * lets the caller work while they are down, and then starts them again. WithStoppedAsync checks
 * that the processes and service image paths belong to that root, copies its config files aside
 * and writes a JSON recovery note. It then hands stop, delete and restart delegates to
 * VtopDeleteRecovery.WithRestartAsync. ServiceAsync and ServiceRunning drive the Service Control
 * Manager through advapi32. The note, keyed by a hash of the root, lets RecoverInterruptedAsync
 * finish the restart if the owning process dies.
 */
namespace PcCafeMonitorAgent;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

[SupportedOSPlatform("windows")]
internal static class VtopRestart
{
    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS_PROCESS layout that QueryServiceStatusEx fills at info
    /// level 0. Field order must stay as is, since Pid is read from the marshalled bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Status
    {
        public uint Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint, Pid, Flags;
    }

    /// <summary>
    /// Owner and OwnerStartedUtc together identify the writing process, so a reused process id is
    /// not mistaken for it. Services and Programs list what the restart must bring back.
    /// </summary>
    private sealed record Recovery(string Root, int Owner, DateTime OwnerStartedUtc, DateTime CreatedUtc, string[] Services, string[] Programs);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int level, out Status status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out Status status);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(nint service, int count, nint args);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    private static string RecoveryPath(string root)
    {
        // Uppercasing the full path before hashing makes "C:\Games" and "c:\games" share one note.
        // The first 16 hex characters are 8 bytes of the SHA-256.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())))[0..16];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs", "vtop-game-control", "restart-pending-" + identity + ".json");
    }
    private static void SaveRecovery(Recovery plan)
    {
        var path = RecoveryPath(plan.Root);
        // Writing to a .tmp file and then moving it over the target replaces the note whole, so a
        // crash mid-write leaves the previous note intact.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(plan)); File.Move(path + ".tmp", path, true);
    }
    private static void StartProgramIfMissing(string root, string name)
    {
        var full = Path.Combine(root, name);
        var running = false;
        // A program counts as running only if a same-named process has exactly this executable
        // path, so a copy started from another folder does not prevent the start.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name))) using (process) if (string.Equals(process.MainModule?.FileName, full, StringComparison.OrdinalIgnoreCase)) running = true;
        if (!running) Process.Start(new ProcessStartInfo(full) { UseShellExecute = false, WorkingDirectory = root, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })?.Dispose();
    }
    internal static async Task WithStoppedAsync(string root, Func<Task<bool>> idle, Action authorize, Func<Task> delete, CancellationToken ct, Func<Task>? beforeServicesStop = null)
    {
        // Checked first so nothing is stopped or backed up while the idle check fails. It is
        // checked again just before stopping.
        if (!await idle()) throw new IOException("Patches active");
        // Only manager processes whose executable sits directly in root are recorded. Their pid
        // and start time are kept to recognise the same process later.
        var gui = new List<(string Path, int Pid, DateTime Started)>(); foreach (var image in new[] { "GMMgrMon", "GMManager" }) foreach (var process in Process.GetProcessesByName(image)) using (process)
                if (string.Equals(process.MainModule?.FileName, Path.Combine(root, image + ".exe"), StringComparison.OrdinalIgnoreCase)) gui.Add((process.MainModule!.FileName!, process.Id, process.StartTime));
        // Each service's registry ImagePath, with surrounding quotes removed, must equal the
        // expected executable in root. Otherwise nothing is touched.
        foreach (var service in new[] { ("GMDown", "GMDown.exe"), ("GMService", "GMDaemon.exe") }) using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.Item1))
                if (!string.Equals((Convert.ToString(key?.GetValue("ImagePath")) ?? "").Trim().Trim('"'), Path.Combine(root, service.Item2), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unknown HxD service");
        // The folder name carries a millisecond UTC timestamp, so each call gets a fresh folder
        // and the non-overwriting copy below does not collide.
        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs", "vtop-game-control", "restart-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        Directory.CreateDirectory(backup);
        foreach (var config in new[] { "games.cfg", "games_by_name.cfg", "torrents.cfg" })
        {
            var source = Path.Combine(root, config); if (!File.Exists(source)) continue;
            // Files over 8 MiB (8,388,608 bytes) abort the whole operation before anything is
            // stopped.
            if (new FileInfo(source).Length > 8_388_608) throw new InvalidDataException("HxD configuration too large");
            File.Copy(source, Path.Combine(backup, config), false);
        }
        var stoppedServices = new List<string>(); var stoppedGui = new List<string>();
        // Any service not in the stopped state counts as running. Programs are reversed, so
        // GMManager entries precede GMMgrMon ones, matching the restart order below.
        var recovery = new Recovery(root, Environment.ProcessId, Process.GetCurrentProcess().StartTime.ToUniversalTime(), DateTime.UtcNow,
            new[] { "GMService", "GMDown" }.Where(ServiceRunning).ToArray(), gui.Select(p => Path.GetFileName(p.Path)).Reverse().ToArray());
        // The note is saved before anything is stopped, so an interruption at any later point
        // leaves enough to recover from.
        SaveRecovery(recovery);
        await VtopDeleteRecovery.WithRestartAsync(
            async () =>
            {
                authorize();
                if (!await idle()) throw new IOException("Patches active");
                // Before each kill the pid is reopened and its start time and path compared, so a
                // reused pid belonging to another process is never killed.
                foreach (var process in gui) { authorize(); using var current = Process.GetProcessById(process.Pid); if (current.StartTime != process.Started || !string.Equals(current.MainModule?.FileName, process.Path, StringComparison.OrdinalIgnoreCase)) throw new IOException("HxD process changed"); current.Kill(); stoppedGui.Add(process.Path); await current.WaitForExitAsync(ct); }
                // GMService is stopped before the optional callback and GMDown after it. A service
                // is recorded for restart only when ServiceAsync invokes the stopping callback.
                await ServiceAsync("GMService", false, ct, root, () => stoppedServices.Add("GMService"));
                if (beforeServicesStop != null) { authorize(); await beforeServicesStop(); }
                foreach (var name in new[] { "GMDown" }) { authorize(); await ServiceAsync(name, false, ct, root, () => stoppedServices.Add(name)); }
            },
            async () => { authorize(); await delete(); },
            async () =>
            {
                var errors = new List<Exception>();
                // Restarts use CancellationToken.None so a cancelled caller cannot leave services
                // down. Each failure is collected and the loop continues.
                foreach (var name in new[] { "GMService", "GMDown" }.Where(stoppedServices.Contains)) try { await ServiceAsync(name, true, CancellationToken.None); } catch (Exception ex) { errors.Add(ex); }
                // Programs are started in the reverse of the order they were killed.
                foreach (var path in stoppedGui.AsEnumerable().Reverse()) try
                    {
                        var running = false;
                        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))) using (process) if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) running = true;
                        if (!running) Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = root, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })?.Dispose();
                    }
                    catch (Exception ex) { errors.Add(ex); }
                // Owner 0 marks the note as abandoned, so RecoverInterruptedAsync will retry it
                // instead of deferring to a live owner.
                if (errors.Count > 0) { SaveRecovery(recovery with { Owner = 0 }); throw new IOException("HxD restart requires attention"); }
                File.Delete(RecoveryPath(root));
            });
    }

    /// <summary>
    /// Finishes the restart an interrupted WithStoppedAsync left noted for this root: unless the
    /// process that wrote the note is still running, the services and programs it stopped are
    /// started again and the note is removed.
    /// </summary>
    internal static async Task RecoverInterruptedAsync(string? root, CancellationToken ct)
    {
        // With no root or no note there is nothing to recover.
        if (string.IsNullOrEmpty(root) || !File.Exists(RecoveryPath(root))) return;
        var plan = JsonSerializer.Deserialize<Recovery>(File.ReadAllText(RecoveryPath(root))) ?? throw new InvalidDataException("Recovery note");
        try
        {
            using var owner = Process.GetProcessById(plan.Owner);
            // A live process with the recorded id and start time still owns the restart, so it is
            // left alone. A missing process makes GetProcessById throw ArgumentException, which
            // falls through to recovery.
            if (plan.Owner != 0 && owner.StartTime.ToUniversalTime() == plan.OwnerStartedUtc) return;
        }
        catch (ArgumentException) { }
        foreach (var service in plan.Services) await ServiceAsync(service, true, ct);
        foreach (var program in plan.Programs) StartProgramIfMissing(plan.Root, program);
        File.Delete(RecoveryPath(root));
    }

    /// <summary>
    /// Requests SC_MANAGER_CONNECT (1) and SERVICE_QUERY_STATUS (4). Any state other than stopped
    /// (1), including pending states, returns true. A failed open or query throws instead of
    /// guessing.
    /// </summary>
    private static bool ServiceRunning(string name)
    {
        var manager = OpenSCManager(null, null, 1);
        var service = nint.Zero;
        try
        {
            if (manager != nint.Zero) { service = OpenService(manager, name, 4); if (service != nint.Zero && QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<Status>(), out _)) return status.State != 1; }
            throw new IOException("Service status unavailable");
        }
        finally { if (service != nint.Zero) CloseServiceHandle(service); if (manager != nint.Zero) CloseServiceHandle(manager); }
    }
    /// <summary>
    /// Drives a service to running (4) or stopped (1) and polls every 250 ms. When stopping, it may
    /// kill the service process after 10 seconds, and it throws after 20 seconds.
    /// </summary>
    private static async Task ServiceAsync(string name, bool start, CancellationToken ct, string root = "", Action? stopping = null)
    {
        var manager = OpenSCManager(null, null, 1);
        if (manager == nint.Zero) throw new IOException("Service access unavailable");
        var service = nint.Zero;
        try
        {
            // 0x34 combines query-status, start and stop rights.
            service = OpenService(manager, name, 0x34);
            if (service == nint.Zero) throw new IOException("Service access unavailable");
            uint wanted = start ? 4u : 1u;
            Status Query()
            {
                if (!QueryServiceStatusEx(service, 0, out var value, Marshal.SizeOf<Status>(), out _)) throw new IOException();
                return value;
            }
            var current = Query(); if (current.State == wanted) return;
            string? processPath = null; DateTime processStarted = default;
            // When stopping, the service's process must be the expected executable in root, and
            // its start time is kept to recheck before any kill. stopping fires only on this path,
            // so a service without a pid is not reported as stopped.
            if (!start && current.Pid != 0) using (var process = Process.GetProcessById(checked((int)current.Pid)))
                {
                    processPath = Path.Combine(root, name == "GMDown" ? "GMDown.exe" : "GMDaemon.exe");
                    if (!string.Equals(process.MainModule?.FileName, processPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Service process changed");
                    processStarted = process.StartTime;
                    stopping?.Invoke();
                }
            // 1056 (already running) and 1062 (not active) mean the service already has the wanted
            // state, so they are not errors.
            if (start) { if (!StartService(service, 0, nint.Zero) && Marshal.GetLastWin32Error() != 1056) throw new IOException(); }
            else if (!ControlService(service, 1, out _) && Marshal.GetLastWin32Error() != 1062) throw new IOException();
            var watch = Stopwatch.StartNew(); var killed = false;
            while (Query().State != wanted)
            {
                // The kill happens at most once, and only while the service still reports the
                // original pid and that process has the same start time and path.
                if (!start && !killed && watch.Elapsed > TimeSpan.FromSeconds(10) && processPath != null && Query().Pid == current.Pid)
                    using (var process = Process.GetProcessById(checked((int)current.Pid)))
                    {
                        if (process.StartTime != processStarted || !string.Equals(process.MainModule?.FileName, processPath, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Service process changed");
                        process.Kill(); killed = true;
                    }
                // The 20-second limit is measured from the start or stop request, so a kill at 10
                // seconds still leaves up to 10 more seconds to reach the wanted state.
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new IOException("HxD service timeout");
                await Task.Delay(250, ct);
            }
        }
        finally { if (service != nint.Zero) CloseServiceHandle(service); CloseServiceHandle(manager); }
    }
}
