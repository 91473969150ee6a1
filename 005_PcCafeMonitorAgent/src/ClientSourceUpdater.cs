/*
 * Keeps a local copy of the seat client files current. TryStartCheck lets only one check run at a
 * time on the thread pool; CheckAsync fetches the package info, stops when the version matches,
 * and otherwise downloads, verifies the hash, unpacks into a staging folder and swaps it in.
 * CurrentVersion starts from version.txt in the source folder and is updated after each swap.
 * State with StateChanged reports each step, and SourceChanged fires once the new files are in
 * place.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PcCafeMonitorAgent;

/// <summary>
/// Keeps the seat client's files (the "client source") that <see cref="ClientPackageBuilder"/>
/// deploys. A check asks the central server for the latest package
/// (<c>{"version","url","sha256"}</c>), downloads it when the version differs (or when forced),
/// checks its SHA-256 and unpacks it into <c>client-source/current</c>.
/// </summary>
internal sealed class ClientSourceUpdater
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AgentProfile _profile;
    private readonly AgentLog _log;
    /// <summary>
    /// One client serves both the package-info request and the download, and the five-minute
    /// timeout bounds each call, including a large package download.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// 1 while a check runs, 0 otherwise; changed only through Interlocked and Volatile in
    /// TryStartCheck.
    /// </summary>
    private int _checking;

    private sealed record LatestPackage(string Version, string Url, string Sha256);

    public ClientSourceUpdater(AgentProfile profile, AgentLog log)
    {
        _profile = profile;
        _log = log;
        var version = Path.Combine(SourceDirectory(profile), "version.txt");
        // An empty version (no version.txt yet) differs from any non-empty server version, so the
        // first unforced check downloads.
        CurrentVersion = File.Exists(version) ? File.ReadAllText(version).Trim() : string.Empty;
    }

    public static string SourceDirectory(AgentProfile profile) => Path.Combine(profile.StorageDirectory, "client-source", "current");

    public string CurrentVersion { get; private set; }
    public string State { get; private set; } = string.Empty;
    public Func<AgentProgress, Task>? ReportProgress { get; set; }
    public Action? SourceChanged { get; set; }
    public event Action? StateChanged;

    /// <summary>False when a check is already running; otherwise the check runs in the background.</summary>
    public bool TryStartCheck(string reason, CancellationToken ct, bool force)
    {
        // Atomically claims the flag: a second caller sees 1 and gets false instead of starting an
        // overlapping check.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return false;
        // Passing CancellationToken.None lets the delegate always run, so the finally always
        // clears the flag; with ct, a token cancelled before start would skip the body and leave
        // _checking at 1. Cancellation through ct is neither put into State nor logged.
        _ = Task.Run(async () =>
        {
            try { await CheckAsync(reason, force, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                SetState("실패: " + ex.Message);
                _log.Write("좌석 클라이언트 패키지 확인 실패(" + reason + "): " + ex.Message);
            }
            finally { Volatile.Write(ref _checking, 0); }
        }, CancellationToken.None);
        return true;
    }

    private async Task CheckAsync(string reason, bool force, CancellationToken ct)
    {
        SetState("확인 중");
        LatestPackage latest;
        using (var request = CentralLink.Request(_profile, HttpMethod.Get, "client-package"))
        using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            latest = await response.Content.ReadFromJsonAsync<LatestPackage>(Json, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("패키지 정보가 비어 있습니다.");
        }
        // A forced check reinstalls even the same version.
        if (!force && latest.Version == CurrentVersion)
        {
            SetState("최신 " + CurrentVersion);
            return;
        }
        await Report("download", 0, latest.Version).ConfigureAwait(false);
        var bytes = await _http.GetByteArrayAsync(latest.Url, ct).ConfigureAwait(false);
        // ToHexString gives uppercase hex, and the server's hash may use either case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), latest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("패키지 해시가 맞지 않습니다.");
        var target = SourceDirectory(_profile);
        var staging = target + ".new";
        // A staging folder left by an interrupted run is cleared first, because extracting onto
        // existing files throws.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            archive.ExtractToDirectory(staging);
        // version.txt goes in with the files, so the next constructor reads the version of what is
        // actually installed.
        File.WriteAllText(Path.Combine(staging, "version.txt"), latest.Version);
        // The old source is swapped out only after the new one is complete.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(staging, target);
        CurrentVersion = latest.Version;
        await Report("done", 100, latest.Version).ConfigureAwait(false);
        SetState("갱신 " + CurrentVersion);
        _log.Write("좌석 클라이언트 패키지를 " + CurrentVersion + " 으로 갱신했습니다 (" + reason + ").");
        SourceChanged?.Invoke();
    }

    /// <summary>
    /// With no ReportProgress handler this yields a completed task, so callers can always await it.
    /// </summary>
    private Task Report(string phase, int percent, string version) =>
        ReportProgress?.Invoke(new AgentProgress("client-source", phase, percent, version)) ?? Task.CompletedTask;

    private void SetState(string state)
    {
        State = state;
        StateChanged?.Invoke();
    }
}
