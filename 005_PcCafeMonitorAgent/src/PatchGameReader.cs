/*
 * Collects installed-game snapshots from two patch sources and merges them into one result.
 * RunAsync refreshes the forepatch reader every 60 seconds until cancelled. ReadAsync reads both
 * sources in parallel, passes the vtop result through the management step, then merges.
 * ControlAsync sends install or remove actions to the reader named by the source string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElbeDex;

namespace PcCafeMonitorAgent;
internal sealed class PatchGameReader
{
    readonly VtopGameReader _vtop = new();
    readonly VtopGameManagement _vtopManagement = new();
    readonly ForePatchGameReader _forePatch = new();
    /// <summary>
    /// Only a cancellation from this token is swallowed; any other exception ends the loop and
    /// propagates.
    /// </summary>
    public async Task RunAsync(CancellationToken ct) { try { while (!ct.IsCancellationRequested) { await _forePatch.ReadAsync(ct).ConfigureAwait(false); await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false); } } catch (OperationCanceledException) when (ct.IsCancellationRequested) { } }
    /// <summary>
    /// The management step needs the finished vtop result, so it runs only after both reads
    /// complete.
    /// </summary>
    public async Task<VtopGameSnapshot> ReadAsync(string user, string password, CancellationToken ct) { var vtop = _vtop.ReadAsync(user, password, ct); var fore = _forePatch.ReadAsync(ct); await Task.WhenAll(vtop, fore).ConfigureAwait(false); return Merge(await _vtopManagement.ReadAsync(vtop.Result, user, password, ct).ConfigureAwait(false), fore.Result); }
    /// <summary>
    /// Sources are matched case-sensitively; any other value returns an unsupported result without
    /// calling either reader.
    /// </summary>
    public Task<ForePatchGameReader.ControlResult> ControlAsync(string source, string id, string action, string expectedPath, Func<bool> stillAllowed, CancellationToken ct, string user = "", string password = "")
        => string.Equals(source, "forepatch", StringComparison.Ordinal) ? _forePatch.ControlAsync(id, action, expectedPath, stillAllowed, ct)
            : string.Equals(source, "vtop", StringComparison.Ordinal) ? _vtopManagement.ControlAsync(id, action, expectedPath, user, password, stillAllowed, ct)
            : Task.FromResult(new ForePatchGameReader.ControlResult(false, "unsupported", "이 패치 프로그램은 아직 설치/삭제 연동을 지원하지 않습니다."));
    internal static VtopGameSnapshot Merge(VtopGameSnapshot vtop, VtopGameSnapshot fore)
    {
        // If fore reports no source list, one forepatch entry is built from its state.
        var sources = new List<PatchGameSource> { new("vtop", vtop.State) }; sources.AddRange(fore.Sources ?? [new("forepatch", fore.State)]);
        var games = new List<VtopGameInfo>(); var truncated = vtop.Truncated || fore.Truncated || new[] { vtop, fore }.Any(s => s.State is not ("ready" or "not-installed"));
        // Games come only from ready snapshots, vtop first. Each adds its JSON size plus one. The
        // game that reaches 2000 entries or passes 4 MiB is dropped, and the loop stops.
        var payload = 0; foreach (var g in new[] { vtop, fore }.Where(s => s.State == "ready").SelectMany(s => s.Games)) { payload += JsonSerializer.SerializeToUtf8Bytes(g).Length + 1; if (games.Count >= 2000 || payload > 4 * 1024 * 1024) { truncated = true; break; } games.Add(g); }
        // If neither source is ready, fore's state wins unless it is not-installed. For example,
        // vtop "error" with fore "not-installed" gives "error".
        var success = vtop.State == "ready" || fore.State == "ready"; var state = success ? "ready" : fore.State != "not-installed" ? fore.State : vtop.State;
        return new(state, vtop.Message, success ? DateTime.UtcNow : null, games, truncated, "bytes", sources, fore.Updates, fore.UpdateHistoryState);
    }
}
