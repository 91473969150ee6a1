/*
 * Keeps the Util folder on every ready game drive in step with a manifest from the central server,
 * then rebuilds the seat client package and rewrites Enter.bat lines. Status pushes, verify
 * requests and a ten-minute drive poll all call Run. Run lets only one background loop execute
 * RunOnceAsync at a time and replays the latest reason that arrived meanwhile. Each run checks the
 * CRM link, asks for a sync slot and loads the manifest. It then hands the manifest to
 * UtilSync.ApplyAsync, which fills a hash-named cache before copying files into each drive's Util
 * folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

/// <summary>The Util files the central server wants on every game drive; Path is relative to <c>X:\Util</c>.</summary>
internal sealed record UtilManifest(string Version, IReadOnlyList<UtilFile> Files);
internal sealed record UtilFile(string Path, string Url, string Sha256, long Size);

internal static class UtilSync
{
    /// <summary>
    /// A path that is missing or unreadable counts as not a link, so callers can check a
    /// destination before it exists without catching anything.
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Downloads each manifest file into the cache unless a copy with the same SHA-256 is there, then
    /// copies it to <c>Util</c> on every root where it differs. Returns the number of files written.
    /// </summary>
    public static async Task<int> ApplyAsync(UtilManifest manifest, string cache, IReadOnlyList<string> roots, HttpClient http, CancellationToken ct)
    {
        var written = 0;
        // The cache folder is created up front because each verified download is written straight
        // into it.
        Directory.CreateDirectory(cache);
        foreach (var file in manifest.Files)
        {
            // Either slash is accepted and leading separators are stripped, so "bin/x.dll" and
            // "/bin/x.dll" both become "bin\x.dll". An empty, "." or ".." segment (as in "a//b" or
            // "../x"), or a rooted remainder such as "C:x", throws and ends the apply at this
            // file.
            var relative = file.Path.Replace('/', '\\').TrimStart('\\');
            if (relative.Split('\\').Any(part => part is "" or "." or "..") || Path.IsPathRooted(relative))
                throw new InvalidDataException("Util 파일 경로가 올바르지 않습니다: " + file.Path);
            // Cache entries are named by the lowercase hash, so content listed under several paths
            // is downloaded once. An entry whose bytes no longer hash to its name is fetched
            // again.
            var cached = Path.Combine(cache, file.Sha256.ToLowerInvariant());
            if (!File.Exists(cached) || !Matches(cached, file.Sha256))
            {
                var bytes = await http.GetByteArrayAsync(file.Url, ct).ConfigureAwait(false);
                // The download is checked in memory before it reaches the cache, so a mismatching
                // body never replaces an entry. The hex comparison ignores case.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Util 파일 해시가 맞지 않습니다: " + file.Path);
                await File.WriteAllBytesAsync(cached, bytes, ct).ConfigureAwait(false);
            }
            foreach (var root in roots)
            {
                var destination = Path.Combine(root, "Util", relative);
                // A destination that already holds the expected content is neither rewritten nor
                // counted.
                if (File.Exists(destination) && Matches(destination, file.Sha256)) continue;
                // A destination that is a link stops the apply with an error instead of being
                // overwritten.
                if (IsReparsePoint(destination)) throw new IOException("Util 파일 자리가 링크입니다: " + destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Overwriting is allowed because only differing files get here. The count is per
                // file per root: three files that differ on two drives give 6.
                File.Copy(cached, destination, true);
                written++;
            }
        }
        return written;
    }

    private static bool Matches(string path, string sha256)
    {
        // Hashes the file as a stream instead of loading it whole.
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Ties the agent to the store's patch (game) server drives: once the central status says the store
/// is CRM-linked, each run syncs the Util files, deploys the seat client to <c>Util</c> on every
/// drive and writes the start lines into Enter.bat. Runs are one at a time; a run asked for while
/// one is going starts again when it ends.
/// </summary>
internal sealed class PatchServerIntegration : IDisposable
{
    private readonly AgentProfile _profile;
    private readonly ClientHub _clients;
    private readonly AgentLog _log;
    private readonly UtilSyncTargets _targets = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// 0 when idle and 1 while the loop started by Run owns the work; only a compare-exchange from
    /// 0 claims it.
    /// </summary>
    private int _running;
    /// <summary>
    /// Reason for one more run requested during the current one. Empty means none, and a newer
    /// request replaces an older one.
    /// </summary>
    private string _again = string.Empty;
    /// <summary>
    /// Set by RequestUtilVerify to force a sync even when the drives are unchanged; cleared only
    /// after a sync completes.
    /// </summary>
    private bool _verify;
    private EnterBatEditor.Options _enter = new(false, false, false, true, false);
    private string _deploy = string.Empty;

    public PatchServerIntegration(AgentProfile profile, ClientHub clients, AgentLog log)
    {
        _profile = profile;
        _clients = clients;
        _log = log;
    }

    public Action<CancellationToken>? PrepareCrmIntegration { get; set; }
    public Func<string, CancellationToken, Task<UtilManifest?>>? LoadManifest { get; set; }
    public Func<AgentProgress, Task>? ReportProgress { get; set; }
    /// <summary>
    /// When unset, every sync is allowed at once.
    /// </summary>
    public Func<string, CancellationToken, Task<UtilSyncSlot>>? RequestSyncSlot { get; set; }
    public Func<ImageNoticeRunResult?>? ImageNoticeState { get; set; }
    public ClientSourceUpdater? ClientSource { get; set; }
    public event Action? StateChanged;

    public bool MonitoringEnabled { get; private set; }
    public bool IsCrmLinked { get; private set; }
    public string CompanyId { get; private set; } = string.Empty;
    public string SyncedUtilVersion { get; private set; } = string.Empty;
    public string State { get; private set; } = "대기";

    /// <summary>Reads the store status the central server sends; a change of link, company or Enter.bat choices starts a run.</summary>
    public void OnStatus(JsonObject status)
    {
        // Missing fields read as empty strings, so an absent companyId equals an empty CompanyId
        // and is no change.
        string Text(string name) => status[name]?.GetValue<string>() ?? string.Empty;
        // Only scalar entries under "enter" become switches; nested objects and arrays are
        // dropped, and a missing "enter" gives no switches.
        var switches = (status["enter"] as JsonObject ?? new JsonObject())
            .Where(pair => pair.Value is JsonValue)
            .ToDictionary(pair => pair.Key, pair => pair.Value!.GetValue<bool>());
        var enter = EnterBatEditor.Options.FromSwitches(switches, Text("tv"), Text("tvCount"));
        var linked = status["crmLinked"]?.GetValue<bool>() ?? false;
        MonitoringEnabled = status["monitoringEnabled"]?.GetValue<bool>() ?? false;
        // Compared before the fields are overwritten. A change in monitoringEnabled alone does not
        // start a run.
        var changed = linked != IsCrmLinked || Text("companyId") != CompanyId || enter != _enter || Text("deploy") != _deploy;
        IsCrmLinked = linked;
        CompanyId = Text("companyId");
        _enter = enter;
        _deploy = Text("deploy");
        _log.SetCrmLinked(linked);
        if (changed) Run("상태 변경");
    }

    public (bool Accepted, string Message) RequestUtilVerify(string reason)
    {
        _verify = true;
        // Both outcomes report accepted: either a run starts now, or the pending flag makes the
        // queued run perform the sync.
        return Run(reason) ? (true, "Util 확인을 시작했습니다.") : (true, "진행 중인 작업이 끝나면 Util을 확인합니다.");
    }

    public JsonObject RequestUtilVerifyStatus() => new()
    {
        ["state"] = State, ["utilVersion"] = SyncedUtilVersion, ["roots"] = _targets.ObservedKey, ["pending"] = _verify,
    };

    public void NotifyStateChanged() => StateChanged?.Invoke();

    /// <summary>True when the run starts now; false when it is queued behind the running one.</summary>
    public bool Run(string reason)
    {
        // Only the caller that flips 0 to 1 starts the loop; any other caller leaves its reason in
        // _again and returns.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            _again = reason;
            return false;
        }
        _ = Task.Run(async () =>
        {
            var next = reason;
            // Repeats while a reason is pending. For example, a status change that arrives mid-run
            // makes the loop go round once more with that reason.
            while (next.Length > 0 && !_cts.IsCancellationRequested)
            {
                // Cleared before the run, so requests made during the run survive to the next
                // pass.
                _again = string.Empty;
                try { await RunOnceAsync(next, _cts.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException || !_cts.IsCancellationRequested)
                {
                    SetState("실패: " + ex.Message);
                    _log.WriteCrm("패치 서버 작업 실패(" + next + "): " + ex.Message);
                }
                next = _again;
            }
            // Released only once no reason remains, so a Run call made before this point queues
            // instead of starting a second loop.
            Volatile.Write(ref _running, 0);
        });
        return true;
    }

    /// <summary>Every ten minutes, a change in the drives holding Util starts a run.</summary>
    public void Start() => _ = Task.Run(async () =>
    {
        try
        {
            while (true)
            {
                // The first drive check comes ten minutes after Start. Dispose's cancel ends the
                // loop through the caught exception.
                await Task.Delay(TimeSpan.FromMinutes(10), _cts.Token).ConfigureAwait(false);
                _targets.Observe(UtilSyncTargets.PresentRoots(EnterBatEditor.ReadyDriveRoots()));
                if (IsCrmLinked && _targets.NeedsSync) Run("드라이브 변경");
            }
        }
        catch (OperationCanceledException) { }
    });

    private async Task RunOnceAsync(string reason, CancellationToken ct)
    {
        // Without a CRM link the run only records that state and touches no drive.
        if (!IsCrmLinked)
        {
            SetState("CRM 미연결");
            return;
        }
        PrepareCrmIntegration?.Invoke(ct);
        var roots = UtilSyncTargets.PresentRoots(EnterBatEditor.ReadyDriveRoots());
        var key = _targets.Observe(roots);
        // Syncs only when a verify was requested or _targets reports NeedsSync after Observe, and
        // only if a manifest loader is set.
        if ((_verify || _targets.NeedsSync) && LoadManifest is not null)
        {
            var slot = RequestSyncSlot is null ? UtilSyncSlot.Allowed : await RequestSyncSlot(reason, ct).ConfigureAwait(false);
            if (!slot.Granted)
            {
                // The central server spreads Util syncs across stores; the run comes back when told.
                SetState("Util 동기화 대기 " + slot.Position + "/" + slot.Limit);
                // The retry waits at least 30 seconds: RetryAfterSeconds 5 waits 30, and 120 waits
                // 120. The rerun is skipped when the wait is cancelled.
                _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(30, slot.RetryAfterSeconds)), ct).ContinueWith(_ => Run(reason), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            else if (await LoadManifest(reason, ct).ConfigureAwait(false) is { } manifest)
            {
                // Begin and Complete bracket the apply. If ApplyAsync throws, Complete and the
                // _verify reset are skipped, so a later run tries again.
                _targets.Begin();
                var written = await UtilSync.ApplyAsync(manifest, Path.Combine(_profile.StorageDirectory, "util-cache"), roots, _http, ct).ConfigureAwait(false);
                _targets.Complete(key);
                _verify = false;
                SyncedUtilVersion = manifest.Version;
                _log.WriteCrm("Util " + manifest.Version + " 동기화: 파일 " + written + "개 갱신 (" + reason + ")");
            }
        }
        // The seat client package is built on each drive only once the client source reports a
        // version.
        if (ClientSource is { CurrentVersion.Length: > 0 })
            foreach (var root in roots) ClientPackageBuilder.Build(_profile, root);
        var edited = 0;
        // Only files that ApplyToFile reports as changed are counted.
        foreach (var folder in EnterBatEditor.FindEnterFolders(_deploy, roots))
            if (EnterBatEditor.ApplyToFile(Path.Combine(folder, EnterBatEditor.FileName), _enter)) edited++;
        SetState("완료 " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) + " · 드라이브 " + roots.Length + " · Enter.bat " + edited);
        // A missing progress hook is treated as already done.
        await (ReportProgress?.Invoke(new AgentProgress("patch-server", "done", 100, State)) ?? Task.CompletedTask).ConfigureAwait(false);
    }

    private void SetState(string state)
    {
        State = state;
        NotifyStateChanged();
    }

    public void Dispose()
    {
        // Cancelling first stops the poll loop, pending retries and any run in progress before the
        // HTTP client goes away.
        _cts.Cancel();
        _http.Dispose();
    }
}
