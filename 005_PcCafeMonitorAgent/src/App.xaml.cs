/*
 * Handles process startup and shutdown for the agent. Some command-line modes do one job and exit
 * with a code: legacy autostart removal, a network drive probe, a client package build, and
 * firewall rule setup. A normal launch takes a named mutex and a named show event so only one
 * instance runs per session. It then loads the profile and certificate, builds the services, wires
 * them to each other through delegates and events, shows the window or tray icon, and starts the
 * network core on a background task. ExitApplication cancels the shared token and disposes the
 * services in a fixed order with bounded waits.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using ElbeDex;

namespace PcCafeMonitorAgent;

/// <summary>Owns process startup and ordered shutdown for the local cafe agent.</summary>
public partial class App : Application
{
    /// <summary>
    /// A second manual launch sets this named event to make the running instance restore its
    /// window. The Local\ prefix limits the name to the current session.
    /// </summary>
    private const string ShowSignalName = @"Local\PcCafeMonitorAgent.Show";
    internal const string BackgroundArgument = "--background";

    /// <summary>
    /// Cache for BuildSeatDiagnostics. It is reused for five minutes, but only while the crmLinked
    /// flag matches the one it was built with.
    /// </summary>
    private static JsonObject? _seatDiagnosticsCache;
    private static DateTime _seatDiagnosticsCacheAtUtc = DateTime.MinValue;
    private static bool _seatDiagnosticsCrmLinked;

    // Maps a MAC address to a seat PC number: live sessions first, then the
    // registered clients of the profile.
    private static string SeatNumberOf(AgentProfile profile, SeatRegistry registry, string mac)
    {
        // Match on the normalized form. A MAC that normalizes to empty maps to no seat rather than
        // matching sessions that have an empty MAC.
        string normalized = AgentProfile.NormalizeMac(mac);
        if (normalized.Length == 0) return string.Empty;
        // A live session with a matching MAC and a non-empty PcNumber wins. Otherwise the profile
        // is searched with the raw, unnormalized MAC.
        foreach (var session in registry.Sessions.Values)
            if (AgentProfile.NormalizeMac(session.MacAddress) == normalized && session.PcNumber.Length > 0)
                return session.PcNumber;
        return profile.FindClientByMac(mac)?.PcNumber ?? string.Empty;
    }

    private static JsonObject? BuildSeatDiagnostics(AgentProfile profile, SeatRegistry registry,
        ClientHub hub, bool crmLinked)
    {
        DateTime now = DateTime.UtcNow;
        // Suppose the cache was built at minute 0 with crmLinked true. A call at minute 4 with
        // true reuses it. A call at minute 5, or any call with false, rebuilds it.
        if (_seatDiagnosticsCache is not null &&
            _seatDiagnosticsCrmLinked == crmLinked &&
            now - _seatDiagnosticsCacheAtUtc < TimeSpan.FromMinutes(5))
        {
            // On a cache hit only the online count and recent disconnects are refreshed. The same
            // object is changed in place and returned.
            _seatDiagnosticsCache["online"] = registry.OnlineCount;
            _seatDiagnosticsCache["disconnects"] = hub.RecentDisconnects();
            return _seatDiagnosticsCache;
        }
        try
        {
            (int refused, string reason) = hub.RecentRefusals();
            var deployed = new JsonArray();
            // Deployed configs are inspected only when the CRM link is on. Otherwise "deployed" is
            // an empty array.
            var configs = crmLinked ? ClientPackageBuilder.InspectDeployedConfigs(profile, null) : [];
            foreach (var c in configs)
                deployed.Add(new JsonObject
                {
                    ["drive"] = c.Drive, ["exists"] = c.Exists, ["keyOk"] = c.KeyOk,
                    ["thumbOk"] = c.ThumbprintOk, ["hosts"] = c.Hosts
                });
            _seatDiagnosticsCache = new JsonObject
            {
                ["known"] = profile.ClientsSnapshot().Count,
                ["online"] = registry.OnlineCount,
                ["refused"] = refused,
                ["reason"] = reason,
                ["disconnects"] = hub.RecentDisconnects(),
                ["deployed"] = deployed
            };
            _seatDiagnosticsCacheAtUtc = now;
            _seatDiagnosticsCrmLinked = crmLinked;
            return _seatDiagnosticsCache;
        }
        catch
        {
            // A failed build returns null and leaves the previous cache and timestamp as they
            // were, so a later call tries again.
            return null;
        }
    }

    // --background or --tray starts hidden unless --show is also given.
    internal static bool IsBackgroundLaunch(string[] args)
    {
        // Examples: ["--tray"] gives true, ["--tray", "--show"] gives false, and an empty array
        // gives false.
        return Array.Exists(args, arg => arg == BackgroundArgument || arg == "--tray") &&
            !Array.Exists(args, arg => arg == "--show");
    }

    /// <summary>
    /// Starting hidden needs all three: a registered profile, StartHidden set, and a background
    /// launch.
    /// </summary>
    internal static bool ShouldStartInTray(AgentProfile profile, string[] args) =>
        profile.IsRegistered && profile.StartHidden && IsBackgroundLaunch(args);

    /// <summary>
    /// With ResourcesOnly set, OnStartup does nothing beyond the base call and records that in
    /// StartupSkipped.
    /// </summary>
    internal bool ResourcesOnly { get; init; }
    internal bool StartupSkipped { get; private set; }

    public App()
    {
    }

    private Mutex? _mutex;
    private EventWaitHandle? _showSignal;
    private RegisteredWaitHandle? _showWait;
    /// <summary>
    /// These fields are assigned only when a normal launch gets far enough. The exit paths
    /// therefore reach them with null-conditional calls.
    /// </summary>
    private MainWindow _window = null!;
    private CancellationTokenSource _cts = null!;
    private AgentLog _log = null!;
    private AgentProfile _profile = null!;
    private SeatRegistry _registry = null!;
    private ClientHub _clients = null!;
    private CentralLink _central = null!;
    private CommandJournal _journal = null!;
    private PatchServerIntegration _patchServer = null!;
    private ImageNoticeSync _imageNotice = null!;
    private ElbeDex.NetworkScanService _networkScans = null!;
    private ClientSourceUpdater _clientSource = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (ResourcesOnly)
        {
            StartupSkipped = true;
            return;
        }
        // This flag works anywhere in the arguments, and the exit code comes from
        // LegacyCrmAutoStart.Remove.
        if (Array.IndexOf(e.Args, "--remove-legacy-crm-autostart") >= 0)
        {
            Shutdown(LegacyCrmAutoStart.Remove());
            return;
        }
        // This flag must be the first argument, with exactly one value after it. Any other count
        // exits with 1.
        if (e.Args.Length != 0 && e.Args[0] == "--read-network-drive")
        {
            Shutdown(e.Args.Length == 2 ? NetworkDriveMetrics.RunProbe(e.Args[1]) : 1);
            return;
        }
        // The argument after --build-client, if there is one, goes to Build. The result, or "ERROR
        // " plus the message, is written to last-build.txt, and the exit code is 0 or 1.
        int buildArg = Array.IndexOf(e.Args, "--build-client");
        if (buildArg >= 0)
        {
            int result = 0;
            try
            {
                var loaded = AgentProfile.Load();
                using var cert = AgentCertificate.LoadOrCreate(loaded);
                string built = ClientPackageBuilder.Build(loaded, buildArg + 1 < e.Args.Length ? e.Args[buildArg + 1] : null);
                File.WriteAllText(Path.Combine(AgentProfile.Directory, "last-build.txt"), built);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(AgentProfile.Directory, "last-build.txt"), "ERROR " + ex.Message);
                result = 1;
            }
            Shutdown(result);
            return;
        }
        int addFirewallArg = Array.IndexOf(e.Args, "--add-firewall-rules");
        if (addFirewallArg >= 0)
        {
            // Starts at 1 so that any exception exits with 1. The result is 0 only when Check
            // passes after Apply.
            int result = 1;
            try
            {
                var loaded = AgentProfile.Load();
                FirewallRules.Apply(loaded);
                result = FirewallRules.Check(loaded) ? 0 : 1;
            }
            catch { }
            Shutdown(result);
            return;
        }

        // The one-shot modes above run before this check, so they work even while another instance
        // holds the mutex. A false value for first means another process already owns the name.
        _mutex = new Mutex(true, @"Local\PcCafeMonitorAgent", out bool first);
        if (!first)
        {
            // A background launch exits quietly; a manual launch asks the
            // running instance to show itself.
            if (IsBackgroundLaunch(e.Args))
            {
                Shutdown();
                return;
            }
            try
            {
                // OpenExisting throws if the running instance has not yet created the event. In
                // that case an informational message box is shown instead.
                using var signal = EventWaitHandle.OpenExisting(ShowSignalName);
                signal.Set();
            }
            catch
            {
                MessageBox.Show("모니터링 서버 프로그램이 이미 실행 중입니다. 트레이 아이콘을 확인해 주세요.",
                    "모니터링 서버", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        // Every dispatcher exception is logged and marked handled. The process exits with code 1
        // only when it happens before the main window has been assigned.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog(args.Exception);
            // 창이 이미 있으면 프로그램을 살려 둔다. 시작 단계의 실패만 바로 알린다.
            args.Handled = true;
            if (_window is null)
            {
                MessageBox.Show("모니터링 서버 화면을 준비하지 못했습니다.\n" +
                        args.Exception.GetBaseException().Message + "\n\n기록: " +
                        Path.Combine(AgentProfile.Directory, "crash.log"),
                    "모니터링 서버 시작 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        };
        // Created only by the instance that owns the mutex. The event auto-resets, and the wait is
        // registered with executeOnlyOnce false, so each Set restores the window once, marshalled
        // onto the dispatcher.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) =>
            Dispatcher.BeginInvoke(() => _window?.RestoreFromTray()), null,
            Timeout.Infinite, false);
        // Makes legacy code-page encodings available through Encoding.GetEncoding on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        AgentProfile profile;
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
        try
        {
            profile = _profile = AgentProfile.Load();
            certificate = AgentCertificate.LoadOrCreate(profile);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
            UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            WriteCrashLog(ex);
            MessageBox.Show(ex.Message + (ex.InnerException is null ? string.Empty : "\n(" + ex.InnerException.Message + ")")
                + "\n\n설정 폴더: " + AgentProfile.Directory,
                "모니터링 서버 설정 확인", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        Directory.CreateDirectory(AgentProfile.Directory);
        _cts = new CancellationTokenSource();
        // Log actions are posted to the dispatcher at Background priority rather than run on the
        // caller's thread.
        _log = new AgentLog(action => Dispatcher.BeginInvoke(action, DispatcherPriority.Background));
        if (profile.RecoveryMessage.Length > 0) _log.Write(profile.RecoveryMessage);
        _registry = new SeatRegistry(profile, message => _log.Write(message));
        _clients = new ClientHub(profile, _registry, certificate, _log);
        _central = new CentralLink(profile, _registry, _clients, _log);
        _journal = new CommandJournal(Path.Combine(profile.StorageDirectory, "command-log"),
            message => _log.Write(message));
        // The journal is attached after construction to both the hub and the central link. Its
        // first entry records the agent start with the current version.
        _clients.Journal = _journal;
        _central.Journal = _journal;
        _journal.Record(new CommandLogEntry
        {
            Type = "system", Kind = "system", Category = "system", Action = "agent-start",
            ActorKind = "system", Result = "ok",
            Detail = MonitorCommandLogRules.CleanDetail(new KeyValuePair<string, string>("currentVersion", CentralLink.Version))
        });
        _patchServer = new PatchServerIntegration(profile, _clients, _log);
        // The patch server and the central link reach each other only through these delegates and
        // events. Every assignment must be done before RunCoreAsync starts them.
        _patchServer.PrepareCrmIntegration = token => LegacyCrmAutoStart.EnsureRemoved(_log, token);
        _central.StatusReceived += _patchServer.OnStatus;
        _patchServer.LoadManifest = (reason, token) => _central.FetchUtilManifestAsync(reason, token);
        _patchServer.ReportProgress = progress => _central.ReportProgressAsync(progress);
        _patchServer.RequestSyncSlot = (reason, token) =>
            _central.RequestUtilSyncSlotAsync(reason, token);
        _central.UtilSyncRequested = _patchServer.RequestUtilVerify;
        _central.UtilSyncRequestedStatus = _patchServer.RequestUtilVerifyStatus;
        _imageNotice = new ImageNoticeSync(profile, _central, _log, () => _patchServer.MonitoringEnabled);
        _central.StatusReceived += _imageNotice.OnStatus;
        _imageNotice.StateChanged += _patchServer.NotifyStateChanged;
        _patchServer.ImageNoticeState = () => _imageNotice.State;
        _central.CurrentCompanyId = () => _patchServer.CompanyId;
        _central.UtilVersionProvider = () => _patchServer.SyncedUtilVersion;
        // The CRM-link flag is read on each request, so a change clears the diagnostics cache on
        // the next call.
        _central.SeatDiagnosticsProvider = () => BuildSeatDiagnostics(profile, _registry, _clients, _patchServer.IsCrmLinked);
        // Scan results resolve a MAC to a seat number through SeatNumberOf, which checks live
        // sessions before registered clients.
        _networkScans = new ElbeDex.NetworkScanService(
            Path.Combine(profile.StorageDirectory, "network-history"),
            mac => SeatNumberOf(profile, _registry, mac),
            message => _log.Write(message));
        _central.NetworkReportProvider = scope => _networkScans.Report(scope);
        _central.NetworkScanRequested = (scope, token) => _networkScans.ScanAndReportAsync(scope, token);
        // Shutdown requests from the updater are posted to the dispatcher, so ExitApplication
        // always runs on the UI thread.
        AgentSelfUpdater.RequestShutdown = () => Dispatcher.BeginInvoke(ExitApplication);
        AgentSelfUpdater.Configure(_log, progress => _central.ReportProgressAsync(progress));

        // The window is created after every service exists and receives ExitApplication as its
        // exit callback.
        _window = new MainWindow(profile, _registry, _clients, _central, _patchServer, _log, ExitApplication);
        MainWindow = _window;
        if (!profile.IsRegistered)
            _window.ShowLinkSetup();

        if (ShouldStartInTray(profile, e.Args)) _window.StartInTray();
        else _window.Show();

        if (profile.AutoStart)
            AutoStart.Ensure();

        // Firewall setup runs off the UI thread. It may prompt only while FirewallPromptDeclined
        // is false. Once rules are added, the flag is saved as true, so later starts pass false.
        _ = Task.Run(() =>
        {
            var (ok, added, message) = FirewallRules.Ensure(profile, !profile.FirewallPromptDeclined);
            _log.Write(message);
            if (added)
            {
                profile.FirewallPromptDeclined = true;
                profile.Save();
            }
            Dispatcher.BeginInvoke(() => _window?.SetFirewallState(ok, message));
        });

        // Started fire-and-forget. Its failures surface only through the log.
        _ = Task.Run(RunCoreAsync);
    }

    /// <summary>
    /// Best effort: the write errors are swallowed so crash logging can never raise a second
    /// exception. Each line starts with a local round-trip ("O") timestamp.
    /// </summary>
    private static void WriteCrashLog(Exception error)
    {
        try
        {
            Directory.CreateDirectory(AgentProfile.Directory);
            File.AppendAllText(Path.Combine(AgentProfile.Directory, "crash.log"),
                DateTime.Now.ToString("O") + " " + error + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Steps run in this order. The client source updater is built and wired, and a failure there
    /// is only logged. The client hub starts, followed by network scans. The patch server runs and
    /// starts, then image notices start. Finally the central link runs until the token is
    /// cancelled.
    /// </summary>
    private async Task RunCoreAsync()
    {
        try
        {
            _clientSource = new ClientSourceUpdater(_profile, _log);
            if (_cts.IsCancellationRequested)
                return;

            _clientSource.ReportProgress = progress => _central.ReportProgressAsync(progress);
            _clientSource.SourceChanged = () => _patchServer.Run("클라이언트 갱신");
            _clientSource.StateChanged += _patchServer.NotifyStateChanged;
            _patchServer.ClientSource = _clientSource;
            _central.ClientVersionProvider = () => _clientSource.CurrentVersion;
            _central.ClientUpdateRequested = reason => _clientSource.TryStartCheck(reason, _cts.Token, true)
                ? (true, "좌석 클라이언트 패키지 확인을 시작했습니다.")
                : (false, "이미 좌석 클라이언트 패키지를 확인하고 있습니다.");
            _patchServer.NotifyStateChanged();
        }
        catch (Exception ex)
        {
            _log.Write("클라이언트 원본을 확인하지 못했습니다: " + ex.Message);
        }
        if (_cts.IsCancellationRequested)
            return;

        // Network scans start only if the hub started without throwing, because both calls share
        // this try block.
        try { await _clients.StartAsync(_cts.Token, true).ConfigureAwait(false); _networkScans?.Start(_cts.Token); }
        catch (Exception ex)
        {
            _log.Write("좌석 클라이언트 문을 열지 못했습니다: " + ex.Message +
                " (포트 " + _profile.LanPort + "/" + _profile.DownloadPort + " 을 다른 프로그램이 쓰고 있을 수 있습니다)");
        }
        _patchServer.Run("시작");
        _patchServer.Start();
        _imageNotice?.Start(_cts.Token);
        await _central.RunAsync(_cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancelling first signals every loop holding the token before disposal. The three async
    /// disposals wait at most 2, 3 and 3 seconds. An exception from any of them skips the disposals
    /// after it, and the window still closes.
    /// </summary>
    public void ExitApplication()
    {
        _cts?.Cancel();
        try
        {
            _networkScans?.Dispose();
            _imageNotice?.Dispose();
            _patchServer?.Dispose();
            _central?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
            _clients?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
            _journal?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
        _window?.CloseForExit();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unregistering the wait before disposing the event stops further restore callbacks.
        // Disposing the mutex frees the name for the next launch.
        _showWait?.Unregister(null);
        _showSignal?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}

internal static class AutoStart
{
    private const string ValueName = "PcCafeMonitorAgent";
    internal const string ExecutableName = "PcCafeMonitorAgent.exe";

    /// <summary>Only the installed app owns the hidden startup shell command.</summary>
    internal static string? CommandFor(string? processPath) =>
        string.IsNullOrWhiteSpace(processPath) ||
        !Path.GetFileName(processPath).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase)
            ? null : "\"" + processPath + "\" --background";

    /// <summary>
    /// Writes the per-user Run value only when running as the installed executable. If the Run key
    /// cannot be opened, or a write fails, nothing happens.
    /// </summary>
    public static void Ensure()
    {
        try
        {
            string? command = CommandFor(Environment.ProcessPath);
            if (command is null) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            key?.SetValue(ValueName, command);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes the Run value under the same installed-executable condition. A missing value is not
    /// treated as an error.
    /// </summary>
    public static void Remove()
    {
        try
        {
            if (CommandFor(Environment.ProcessPath) is null) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            key?.DeleteValue(ValueName, false);
        }
        catch
        {
        }
    }
}
