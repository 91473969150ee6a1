/*
 * Lists the downloader's catalog games with their install state, and runs install or delete
 * requests for one game at a time through the local RPC (VtopLocalRpc) and the game database
 * (VtopGameDatabase). LoadAsync builds a Context snapshot of database rows, catalog, download
 * tasks and the priority setting. ReadAsync merges that snapshot into a VtopGameSnapshot, and
 * ControlAsync checks it before acting. Per-game progress is kept in _operations, keyed by
 * universal id. Deletes are also journaled as JSON under local application data, so a delete
 * interrupted by a process restart later shows as failed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using ElbeDex;

namespace PcCafeMonitorAgent;

internal sealed class VtopGameManagement
{
    /// <summary>
    /// Lets one install or delete run at a time. ControlAsync tries it without waiting; for
    /// deletes, the background task takes over releasing it.
    /// </summary>
    private readonly SemaphoreSlim _control = new(1, 1);
    /// <summary>
    /// Holds the latest phase for each game, written by Set and seeded by RestoreInterrupted.
    /// Entries are never removed, so a finished operation keeps showing its last phase and message.
    /// </summary>
    private readonly ConcurrentDictionary<int, Operation> _operations = new();

    /// <summary>
    /// Yields null when no operation was recorded or restored for this id since the process
    /// started.
    /// </summary>
    internal (string Phase, string Message)? OperationStatus(int id) => _operations.TryGetValue(id, out var value)
        ? (value.Phase, value.Message)
        : null;

    /// <summary>
    /// Raised when the stillAllowed callback turns false; it is caught apart from other errors so
    /// it maps to the "scope" result or a scope-specific failure message.
    /// </summary>
    private sealed class ScopeChangedException : Exception;

    private sealed record Operation(string Action, string Phase, string Message, DateTime AtUtc);
    /// <summary>
    /// NonInterruptingPriority is true only when the system config holds
    /// StopNormalTaskToStartPrioritizedGame as the integer 0.
    /// </summary>
    private sealed record Context(VtopLocalRpc Rpc, VtopGameDatabase Db, VtopInstalledGame[] Installed, VtopCatalogGame[] Catalog, VtopDownloadTask[] Tasks, bool NonInterruptingPriority);

    /// <summary>
    /// Recovers an interrupted restart before opening the database, then connects the RPC from the
    /// database path. A missing database or a missing JSON property throws, and callers turn that
    /// into a failure result.
    /// </summary>
    private static async Task<Context> LoadAsync(string user, string password, CancellationToken ct)
    {
        var database = VtopGameReader.FindDatabase() ?? throw new IOException();
        await VtopRestart.RecoverInterruptedAsync(Path.GetDirectoryName(database), ct);
        // Environment variables, when set, override the credentials passed in.
        user = Environment.GetEnvironmentVariable("PCCAFE_VTOP_DB_USER") ?? user;
        password = Environment.GetEnvironmentVariable("PCCAFE_VTOP_DB_PASSWORD") ?? password;
        var db = new VtopGameDatabase(database, user, password);
        var installed = await db.ReadAsync(ct);
        var rpc = await VtopLocalRpc.ConnectAsync(database, ct);
        var tasksRaw = await rpc.CallAsync("downloader.query-downloading-list", new { }, ct);
        var tasks = VtopCatalog.Tasks(tasksRaw);
        var systemRaw = await rpc.CallAsync("downloader.query-system-config", new { }, ct);
        var system = systemRaw.GetProperty("system_config");
        var listRaw = await rpc.CallAsync("downloader.query-game-list", new { }, ct);
        // The game list arrives base64-encoded and is parsed by VtopDfm; it is then combined with
        // the torrent list text and the system config to build the catalog.
        var dfm = VtopDfm.Read(Convert.FromBase64String(listRaw.GetProperty("game_list_str_base64").GetString()!));
        var torrentRaw = await rpc.CallAsync("downloader.get-unparsed-torrent-list", new { }, ct);
        var text = torrentRaw.GetProperty("torrent_list").GetString()!;
        return new Context(rpc, db, installed, VtopCatalog.Parse(text, system, dfm), tasks,
            system.TryGetProperty("StopNormalTaskToStartPrioritizedGame", out var value) && value.TryGetInt32(out var nonInterrupting) && nonInterrupting == 0);
    }

    /// <summary>
    /// Only a snapshot in state "ready" is enriched; any other snapshot is returned unchanged. A
    /// failure other than caller cancellation returns the original snapshot with a message, so the
    /// plain list still shows.
    /// </summary>
    internal async Task<VtopGameSnapshot> ReadAsync(VtopGameSnapshot original, string user, string password, CancellationToken ct)
    {
        if (original.State != "ready") return original;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15 second cap is linked to the caller's token. The when-filter below rethrows
            // only the caller's cancellation, so a timeout falls into the generic catch.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var context = await LoadAsync(user, password, timeout.Token);
            var games = new List<VtopGameInfo>();
            var matched = new HashSet<string>(StringComparer.Ordinal);
            foreach (var game in context.Catalog)
            {
                // Run for each catalog game, so a delete still journaled as accepted from an
                // earlier run shows as failed.
                RestoreInterrupted(context.Rpc.Root, game.UniversalId);
                var rows = FindInstalled(context, game);
                // A game matching more than one database row, by name or by id, is left out of the
                // list entirely.
                if (rows.Length > 1) continue;
                VtopInstalledGame? row = rows.SingleOrDefault();
                // With no database row, a journaled accepted delete for this game stands in as the
                // row. This marks a delete that was started but never verified, and it gives
                // status 4.
                var pending = row is null && ReadPending(context.Rpc.Root, game) is not null;
                if (pending) row = ReadPending(context.Rpc.Root, game);
                if (row is not null) matched.Add(row.Id);
                // Size and updated date are carried over from the original entry whose Id equals
                // the row's Id.
                VtopGameInfo? previous = row is null ? null : original.Games.FirstOrDefault(g => g.Id == row.Id);
                var tasks = context.Tasks.Where(t => t.UniversalId == game.UniversalId || t.Name == game.Name).ToArray();
                var path = row?.Path ?? game.InstallPath;
                // Any matching task gives 1. Otherwise a pending journal gives 4, then the row's
                // status, then 0. Example: no tasks, no journal, row status 3 gives 3.
                var status = tasks.Length == 0 ? pending ? 4 : row?.Status ?? 0 : 1;
                var bound = false;
                var registrationError = "";
                // The checks run in order and the first failure sets the message. bound becomes
                // true only when all pass; an exception from path resolution gives the format
                // message instead.
                try
                {
                    if (path.Length == 0) registrationError = "게임 설치 경로가 비어 있습니다.";
                    else if (row is not null && (row.Name != game.Name || !int.TryParse(row.Id, out var storedId) || storedId != game.UniversalId))
                        registrationError = "VTOP 게임 번호와 DB 등록이 일치하지 않습니다.";
                    else if (!BoundToCatalog(game, path)) registrationError = "VTOP 목록의 게임별 설치 경로와 일치하지 않습니다.";
                    else if (!UniquePaths(context.Installed, row, VtopDeletePaths.Resolve(path, row?.SyncDisks ?? ""))) registrationError = "다른 게임과 폴더가 겹치거나 등록된 경로·동기화 디스크를 확인하지 못했습니다.";
                    else bound = true;
                }
                catch { registrationError = "게임 설치 경로 또는 동기화 디스크 형식을 확인해 주세요."; }
                // A bound game is still blocked while a patch task exists or its sync state is
                // non-zero; these messages replace the empty error.
                if (bound && tasks.Length != 0) registrationError = "이 게임의 패치 작업이 등록되어 있습니다. 패치 완료 후 다시 실행해 주세요.";
                else if (bound && row?.SyncState is not (null or 0)) registrationError = "게임 디스크 동기화가 끝난 뒤 다시 실행해 주세요.";
                _operations.TryGetValue(game.UniversalId, out var operation);
                // An operation counts as active until its phase becomes "completed" or "failed";
                // while active, the status shows 1 and both action flags are false.
                var active = operation is not null && operation.Phase is not ("completed" or "failed");
                // Labels: a task gives "작업 대기", a pending journal gives "오류 확인 필요", status 0 gives
                // "미설치", status 3 gives "설치 완료", and anything else gives "상태 미확인".
                string task = tasks.Length == 0 ? !pending ? (status == 0 ? "미설치" : status == 3 ? "설치 완료" : "상태 미확인") : "오류 확인 필요" : "작업 대기";
                if (active) task = "작업 대기";
                // Install is offered only with install metadata, a bound path, no active
                // operation, no tasks, no row and an empty target. Delete needs row status 3 with
                // sync state null or 0. The message prefers the operation's message, then the
                // registration error, then a waiting-for-metadata note.
                games.Add(new(
                    "vtop:" + game.UniversalId, game.Name, path, previous?.SizeBytes ?? game.Size, active ? 1 : status,
                    previous?.UpdatedDate ?? "", "", "", "vtop", tasks.FirstOrDefault()?.Percent, task, bound,
                    game.HasInstallMetadata && bound && !active && tasks.Length == 0 && row is null && IsInstallTargetEmpty(path),
                    bound && !active && tasks.Length == 0 && row?.Status == 3 && row.SyncState is null or 0, operation?.Phase ?? "",
                    operation?.Message ?? (registrationError.Length > 0 ? registrationError : (!game.HasInstallMetadata && row is null ? "VTOP의 최신 설치 목록을 기다리고 있습니다." : ""))));
            }
            // Original entries that no catalog game claimed are kept if a database row has the
            // same Id.
            games.AddRange(original.Games.Where(g => !matched.Contains(g.Id) && context.Installed.Any(r => r.Id == g.Id)));
            // Caps the list at 2000 entries; Truncated stays set if it already was, or becomes set
            // when the cap cut entries.
            return original with { Games = games.Take(2000).ToArray(), Truncated = original.Truncated || games.Count > 2000, CollectedAtUtc = DateTime.UtcNow };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return original with { Message = "VTOP 설치 목록은 조회됐지만 설치·삭제 연결을 확인하지 못했습니다. 지원 버전과 패치 서비스 실행 상태를 확인해 주세요." };
        }
    }

    /// <summary>
    /// Returns ControlResult with a success flag, a short code and a message. The id must be plain
    /// digits and positive, and the action "install" or "delete". stillAllowed is checked before
    /// loading, again before acting, and during the delete.
    /// </summary>
    internal async Task<ForePatchGameReader.ControlResult> ControlAsync(string id, string action, string expectedPath, string user, string password, Func<bool> stillAllowed, CancellationToken ct)
    {
        if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var uid) || uid <= 0 || action is not ("install" or "delete")) return new(false, "invalid", "게임 또는 작업을 확인해 주세요.");
        // A zero timeout makes a concurrent request fail at once with "busy" instead of queueing.
        if (!await _control.WaitAsync(0, ct)) return new(false, "busy", "VTOP 설치·삭제 요청을 처리하고 있습니다. 진행 상태를 확인해 주세요.");
        // handedOff means the background delete now owns the semaphore; sent means the add-task
        // call may have reached the downloader, so a later failure is reported as "unknown".
        var handedOff = false;
        var sent = false;
        void Authorize()
        {
            if (!stillAllowed()) throw new ScopeChangedException();
        }
        try
        {
            Authorize();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(18));
            var context = await LoadAsync(user, password, timeout.Token);
            var matches = context.Catalog.Where(g => g.UniversalId == uid).ToArray();
            // Exactly one catalog entry must carry the id, and its name must be unique ignoring
            // case, because tasks and several RPC calls address games by name.
            if (matches.Length != 1) return new(false, "not-found", "VTOP 목록에서 게임을 정확히 확인하지 못했습니다.");
            var game = matches[0];
            if (context.Catalog.Count(g => string.Equals(g.Name, game.Name, StringComparison.OrdinalIgnoreCase)) != 1)
                return new(false, "state", "이름이 중복된 VTOP 게임은 직접 확인이 필요합니다.");
            var installed = FindInstalled(context, game);
            // With no database row, a journaled accepted delete lets that delete be retried. Its
            // metadata counts as already removed.
            var cleanup = installed.Length == 0 && ReadPending(context.Rpc.Root, game) is not null;
            if (cleanup) installed = [ReadPending(context.Rpc.Root, game)!];
            var path = installed.Length == 1 ? installed[0].Path : game.InstallPath;
            // The caller's path must equal the current path after trimming, so a path that changed
            // since the list was shown is refused.
            if (installed.Length > 1 || string.IsNullOrWhiteSpace(expectedPath) || !string.Equals(expectedPath.Trim(), path.Trim(), StringComparison.Ordinal))
                return new(false, "changed", "설치 경로가 변경되었습니다. 목록을 새로고침해 주세요.");
            if (installed.Length == 1 && (installed[0].Name != game.Name || !int.TryParse(installed[0].Id, out var storedId) || storedId != uid))
                return new(false, "changed", "VTOP 게임 번호와 DB 등록이 일치하지 않습니다.");
            if (!BoundToCatalog(game, path)) return new(false, "state", "VTOP의 게임별 설치 경로를 확인하지 못했습니다.");
            if (context.Tasks.Any(t => t.UniversalId == uid || t.Name == game.Name))
                return new(false, "busy", "이 게임의 패치가 진행 중입니다. 완료 후 다시 실행해 주세요.");
            // Resolves the install path together with its sync disks. Volume identities are
            // captured here so DeleteAsync can detect a disk swapped mid-delete.
            string[] paths = VtopDeletePaths.Resolve(path, installed.SingleOrDefault()?.SyncDisks ?? "");
            if (!UniquePaths(context.Installed, installed.SingleOrDefault(), paths)) return new(false, "state", "다른 게임과 설치 폴더가 겹쳐 실행하지 않았습니다.");
            var volumes = paths.ToDictionary(p => p, VtopDeletePaths.VolumeIdentity, StringComparer.OrdinalIgnoreCase);
            Authorize();
            if (action == "install")
            {
                if (!game.HasInstallMetadata) return new(false, "initializing", "VTOP의 최신 설치 목록을 확인한 뒤 다시 실행해 주세요.");
                // Installs only when no row exists and the target is absent or empty.
                if (installed.Length != 0 || !VtopDeletePaths.IsAbsentOrEmpty(path)) return new(false, "state", "이미 등록됐거나 파일이 남아 있는 게임입니다. HxD에서 확인해 주세요.");
                // The status is set and sent is marked before the RPC, so a failure after the call
                // is reported as "unknown" rather than "unavailable".
                Set(uid, action, "installing", "VTOP 설치 요청 결과를 확인하고 있습니다.");
                sent = true;
                await context.Rpc.CallAsync("downloader.add-task", new
                {
                    params_array = new
                    {
                        type = "TTorrentList",
                        TTorrentList = new[]
                        {
                            new
                            {
                                type = "TTorrent", Name = game.Name, UniversalID = game.Id, Version = game.Version, Size = game.Size,
                                Interested = uid, Clicked = game.Clicks, LastUpdatedDate = game.LastUpdate, DestinationPath = path
                            }
                        }
                    }
                }, timeout.Token);
                // The config is read again after add-task, and the game is prioritized only if the
                // setting is still 0.
                if (context.NonInterruptingPriority)
                {
                    Authorize();
                    var systemRaw = await context.Rpc.CallAsync("downloader.query-system-config", new { }, timeout.Token);
                    var system = systemRaw.GetProperty("system_config");
                    if (system.GetProperty("StopNormalTaskToStartPrioritizedGame").GetInt32() == 0)
                        await context.Rpc.CallAsync("downloader.priority-task", new { name = game.Name }, timeout.Token);
                }

                Set(uid, action, "completed", "VTOP에 설치를 요청했습니다. 패치 대기 순서에 따라 진행됩니다.");
                return new(true, "accepted", "VTOP에 설치를 요청했습니다. 진행 상태는 목록에서 갱신됩니다.");
            }
            // Delete needs exactly one row with status 3 and sync state null or 0. A journaled row
            // passes, because ReadPending requires the same.
            if (installed.Length != 1 || installed[0].Status != 3 || installed[0].SyncState is not (null or 0))
                return new(false, "state", "설치와 동기화가 완료된 게임만 삭제할 수 있습니다.");
            Set(uid, action, "deleting", "원본·동기화 디스크의 게임 파일을 삭제하고 확인합니다.");
            // The "accepted" journal is written before the background work starts; ReadPending and
            // RestoreInterrupted read it later.
            SaveJournal(context.Rpc.Root, game, installed[0], paths, "accepted");
            // The background delete does not use the caller's token; DeleteAsync makes its own
            // 6-hour token. Its finally releases the semaphore taken above.
            _ = Task.Run(async () =>
            {
                try
                {
                    await DeleteAsync(context, game, installed[0], paths, volumes, Authorize, cleanup);
                }
                catch (ScopeChangedException) { Set(uid, action, "failed", "업체 연결이 변경되어 삭제를 중단했습니다. 삭제 결과를 확인해 주세요."); }
                catch (Exception ex) { WriteFailure(uid, ex); Set(uid, action, "failed", "삭제 또는 HxD 재시작을 완료하지 못했습니다. 디스크 연결과 패치 상태를 확인한 뒤 다시 시도해 주세요."); }
                finally { _control.Release(); }
            });
            handedOff = true;
            return new(true, "accepted", "원본·동기화 디스크 삭제를 시작했습니다. 실패 시 진행 중인 패치가 끝난 뒤 HxD를 종료하고 삭제를 재시도한 후 재실행합니다.");
        }
        catch (ScopeChangedException) { return new(false, "scope", "업체 연결이 변경되어 실행하지 않았습니다."); }
        catch
        {
            if (sent) Set(uid, action, "failed", "설치 요청의 응답을 확인하지 못했습니다. 목록에서 실제 상태를 확인해 주세요.");
            return new(false, sent ? "unknown" : "unavailable", sent ? "VTOP 설치 요청의 결과를 확인하지 못했습니다. 목록에서 상태를 확인해 주세요." : "VTOP 연결 또는 동기화 디스크를 확인하지 못해 실행하지 않았습니다.");
        }
        finally { if (!handedOff) _control.Release(); }
    }

    /// <summary>
    /// Deletes in place when possible, or through a stop-and-restart of the downloader, as chosen
    /// by VtopDeleteRecovery. Each step re-checks authorization, volume identities, and that the
    /// database row is unchanged.
    /// </summary>
    private async Task DeleteAsync(Context context, VtopCatalogGame game, VtopInstalledGame expected, string[] paths, Dictionary<string, uint> volumes, Action authorize, bool metadataAlreadyRemoved = false)
    {
        using var ctSource = new CancellationTokenSource(TimeSpan.FromHours(6));
        var ct = ctSource.Token;
        // Besides the caller's scope check and the 6-hour limit, this fails if any path now
        // resolves to a different volume than it did when the request was accepted.
        void Authorize()
        {
            authorize();
            ct.ThrowIfCancellationRequested();
            foreach (var path in paths) if (VtopDeletePaths.VolumeIdentity(path) != volumes[path]) throw new InvalidDataException("Disk replaced during deletion");
        }
        bool filesRemoved = false;
        bool metadataRemoved = metadataAlreadyRemoved;
        VtopDownloadTask[] retainedTasks = [];
        // Deletes every path, then requires all of them to be absent before recording
        // filesRemoved.
        void DeleteFiles()
        {
            Authorize();
            foreach (var path in paths) VtopDeletePaths.Delete(path, Authorize);
            if (!paths.All(VtopDeletePaths.IsAbsent)) throw new IOException("Delete verification failed");
            filesRemoved = true;
        }
        // Reports whether the delete may go on, and throws if the game's row changed, vanished
        // early or came back. With all set to false, a path written within the last 10 seconds
        // before the files are removed counts as a running patch.
        async Task<bool> StopPatches(bool all)
        {
            authorize();
            var before = await context.Rpc.CallAsync("downloader.query-downloading-list", new { }, ct);
            var tasks = VtopCatalog.Tasks(before);
            var previousList = await context.Db.ReadAsync(ct);
            var previousRow = previousList.SingleOrDefault(r => r.Id == expected.Id);
            // && binds tighter than ||. This throws if the row is missing before metadata removal,
            // if the name, path or sync disks differ, or if the paths now overlap another row.
            if (!metadataRemoved && previousRow is null || previousRow is not null && (previousRow.Name != expected.Name || previousRow.Path != expected.Path || previousRow.SyncDisks != expected.SyncDisks) || !UniquePaths(previousList, previousRow, paths))
                throw new InvalidDataException("Game changed");
            if (metadataRemoved && previousList.Any(r => r.Id == expected.Id || r.Name == expected.Name)) throw new InvalidDataException("Game re-registered");
            if (!all && !filesRemoved && paths.Any(p => Directory.Exists(p) && Directory.GetLastWriteTimeUtc(p) > DateTime.UtcNow.AddSeconds(-10)))
                return false;
            var current = all
                ? VtopCatalog.NoPatchInProgress(tasks, before.GetProperty("download_speed").GetInt64())
                : !tasks.Any(t => t.UniversalId == game.UniversalId || t.Name == game.Name);
            // all=true requires every row to be installed and synced, not just this game's.
            bool inactive = all ? previousList.All(r => r.Status == 3 && r.SyncState is null or 0) : previousRow is null || (previousRow.Status == 3 && previousRow.SyncState is null or 0);
            current &= inactive;
            // Other games' tasks are remembered so ReconnectAsync can wait for them to reappear
            // after the restart.
            if (all && current) retainedTasks = tasks.Where(t => t.UniversalId != game.UniversalId).ToArray();
            return current;
        }
        async Task StopForRestart()
        {
            authorize();
            // Removes the game's task (the name with a trailing CRLF), waits one second, then
            // drops its priority and clears its path.
            await context.Rpc.CallAsync("downloader.remove-task", new { names = game.Name + "\r\n" }, ct);
            await Task.Delay(1000, ct);
            await context.Rpc.CallAsync("downloader.unpriority-task", new { name = game.Name }, ct);
            await context.Rpc.CallAsync("downloader.set-game-path", new { gameName = game.Name, userPath = "", convertFromDFMFlag = true, interestFlag = false }, ct);
        }
        async Task RemoveMetadata()
        {
            // The flag makes this a no-op on retries and when the delete started from a journaled
            // row.
            if (metadataRemoved) return;
            await context.Db.RemoveMetadataAsync(expected, paths, Authorize, ct);
            metadataRemoved = true;
        }
        // Checks twice, four seconds apart, so a directory that an active process recreates is
        // caught.
        async Task VerifyDeleted()
        {
            await Task.Delay(4000, ct);
            Authorize();
            var remaining = await context.Db.ReadAsync(ct);
            if (remaining.Any(r => r.Id == expected.Id || r.Name == expected.Name) || !paths.All(VtopDeletePaths.IsAbsent))
                throw new IOException("Delete verification failed");
            await Task.Delay(4000, ct);
            Authorize();
            if (!paths.All(VtopDeletePaths.IsAbsent)) throw new IOException("Game directory reappeared");
        }
        // The path without a restart: the game is detached and its files deleted; the patch check
        // must then still pass before metadata removal and verification.
        async Task StopAndDelete()
        {
            await StopForRestart();
            DeleteFiles();
            if (!await StopPatches(false)) throw new IOException("Patch started");
            await RemoveMetadata();
            await VerifyDeleted();
        }
        Task RestartAndDelete()
        {
            // Passes StopPatches(true) as the readiness check and file-plus-metadata deletion as
            // the work. The last callback detaches the game, then requires the downloader's own
            // list to show Interested and Version as 0.
            return VtopRestart.WithStoppedAsync(context.Rpc.Root, () => StopPatches(true), authorize, async () =>
            {
                DeleteFiles(); await RemoveMetadata();
            }, ct, async () =>
            {
                await StopForRestart();
                await Task.Delay(3000, ct);
                var list = await context.Rpc.CallAsync("downloader.query-game-list", new { }, ct);
                var configured = VtopDfm.Read(Convert.FromBase64String(list.GetProperty("game_list_str_base64").GetString()!))["GameConfiguration.GameList"];
                // Single throws unless exactly one list entry matches both the id and the name.
                var row = ((List<Dictionary<string, object?>>)configured!).Single(r => Convert.ToInt64(r.GetValueOrDefault("UniversalID")) == game.UniversalId && Convert.ToString(r.GetValueOrDefault("Name")) == game.Name);
                if (Convert.ToInt64(row.GetValueOrDefault("Interested")) != 0 || Convert.ToInt64(row.GetValueOrDefault("Version")) != 0) throw new IOException("HxD cached registration remains");
                if (!await StopPatches(true)) throw new IOException("Patch started before stop");
            });
        }
        // Returns whether a restart was used. Each phase change is published through Set, and the
        // recovery loop waits 10 seconds between tries.
        var restarted = await VtopDeleteRecovery.RunOperationAsync(all => StopPatches(all), StopAndDelete, RestartAndDelete,
            phase => Set(game.UniversalId, "delete", phase, phase == "restarting" ? "패치 완료 확인 후 HxD를 종료하고 삭제를 재시도한 뒤 재실행합니다." : "진행 중인 패치가 끝나기를 기다립니다. 연결·작업 대기 목록은 재실행 후에도 유지합니다."),
            static token => Task.Delay(10000, token), ct);
        // After a restart the RPC is reconnected, and the deletion is checked again against the
        // new process.
        if (restarted)
        {
            context = context with { Rpc = await ReconnectAsync(context.Db.Path, retainedTasks, ct) };
            await VerifyDeleted();
        }
        // The "verified" phase makes ReadPending and RestoreInterrupted ignore this journal from
        // now on.
        SaveJournal(context.Rpc.Root, game, expected, paths, "verified");
        Set(game.UniversalId, "delete", "completed", $"원본·동기화 경로 {paths.Length}곳의 파일과 VTOP 등록 정보 삭제를 확인했습니다." + (restarted ? " HxD 재실행도 완료했습니다." : ""));
    }

    /// <summary>
    /// Reconnects once per second for up to 60 seconds, until every retained task is listed again
    /// with the same id, name and path (path ignoring case). Errors are swallowed until the
    /// deadline, after which cancellation propagates.
    /// </summary>
    private static async Task<VtopLocalRpc> ReconnectAsync(string db, VtopDownloadTask[] retained, CancellationToken ct)
    {
        using var reconnect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        reconnect.CancelAfter(TimeSpan.FromSeconds(60));
        while (true)
        {
            try
            {
                var retry = await VtopLocalRpc.ConnectAsync(db, reconnect.Token);
                var raw = await retry.CallAsync("downloader.query-downloading-list", new { }, reconnect.Token);
                var tasks = VtopCatalog.Tasks(raw);
                if (retained.All(t => tasks.Any(a => a.UniversalId == t.UniversalId && a.Name == t.Name && string.Equals(a.Path, t.Path, StringComparison.OrdinalIgnoreCase))))
                    return retry;
            }
            catch when (!reconnect.IsCancellationRequested) { }
            await Task.Delay(1000, reconnect.Token);
        }
    }

    /// <summary>
    /// Overwrites any earlier entry for the id, recording the time in UTC.
    /// </summary>
    private void Set(int id, string action, string phase, string message) => _operations[id] = new(action, phase, message, DateTime.UtcNow);

    /// <summary>
    /// Logs only the exception type, HResult and stack trace. Errors while logging are swallowed,
    /// so logging can't replace the failure being reported.
    /// </summary>
    private static void WriteFailure(int id, Exception ex)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "vtop-game-control.log"), $"{DateTime.UtcNow:o} game={id} cause={ex.GetType().Name} code={ex.HResult}\n{ex.StackTrace}\n");
        }
        catch { }
    }

    /// <summary>
    /// Any error counts as not empty, so install is not offered.
    /// </summary>
    private static bool IsInstallTargetEmpty(string path)
    {
        try { return VtopDeletePaths.IsAbsentOrEmpty(path); }
        catch { return false; }
    }

    /// <summary>
    /// Returns the journaled row only if the journal is at most 16 KiB and in phase "accepted" for
    /// this installation root. The row must still match the game, be installed and synced, and be
    /// bound to the catalog; Resolve throws on bad sync disks, giving null.
    /// </summary>
    private static VtopInstalledGame? ReadPending(string root, VtopCatalogGame game)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs", "vtop-game-control");
            var path = Path.Combine(directory, game.UniversalId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.GetProperty("phase").GetString() != "accepted" || !string.Equals(document.RootElement.GetProperty("installation").GetString(), root, StringComparison.OrdinalIgnoreCase)) return null;
            var row = JsonSerializer.Deserialize<VtopInstalledGame>(document.RootElement.GetProperty("row"));
            if (row is null || row.Name != game.Name || !int.TryParse(row.Id, out var stored) || stored != game.UniversalId || row.Status != 3 || row.SyncState is not (null or 0) || !BoundToCatalog(game, row.Path)) return null;
            VtopDeletePaths.Resolve(row.Path, row.SyncDisks);
            return row;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only seeds a "failed" entry when nothing is in memory for the id, so a live operation is
    /// never overwritten.
    /// </summary>
    private void RestoreInterrupted(string root, int id)
    {
        if (_operations.ContainsKey(id)) return;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs", "vtop-game-control", id.ToString(CultureInfo.InvariantCulture) + ".json");
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.GetProperty("phase").GetString() == "accepted" && string.Equals(document.RootElement.GetProperty("installation").GetString(), root, StringComparison.OrdinalIgnoreCase))
                _operations.TryAdd(id, new("delete", "failed", "이전 삭제 작업의 완료 확인이 남아 있습니다. 디스크와 HxD 상태를 확인하고 삭제를 다시 실행해 주세요.", DateTime.UtcNow));
        }
        catch { }
    }

    /// <summary>
    /// A row matches by exact name or by a numeric Id equal to the universal id, so two different
    /// rows can both match.
    /// </summary>
    private static VtopInstalledGame[] FindInstalled(Context context, VtopCatalogGame game) => context.Installed
        .Where(r => r.Name == game.Name || int.TryParse(r.Id, out var id) && id == game.UniversalId).ToArray();

    /// <summary>
    /// Matches the catalog's install path ignoring case. Otherwise the first three characters are
    /// dropped from both sides, so the game's relative path matches on any drive; e.g. E:\Games\Foo
    /// against RelativePath Games\Foo compares Games\Foo with Games\Foo.
    /// </summary>
    internal static bool BoundToCatalog(VtopCatalogGame game, string path)
    {
        var normalized = VtopDeletePaths.Normalize(path);
        if (game.InstallPath.Length > 0 && string.Equals(normalized, VtopDeletePaths.Normalize(game.InstallPath), StringComparison.OrdinalIgnoreCase)) return true;
        var expectedSuffix = VtopDeletePaths.Normalize(@"D:\" + game.RelativePath)[3..];
        return string.Equals(normalized[3..], expectedSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fails if any other row's resolved path equals, contains or lies inside a target. Appending
    /// "\" keeps C:\Game from matching C:\Games. Rows with an empty path are skipped, and a row
    /// that can't be resolved fails the check.
    /// </summary>
    internal static bool UniquePaths(VtopInstalledGame[] rows, VtopInstalledGame? selected, string[] targets)
    {
        foreach (var row in rows.Where(r => r.Id != selected?.Id))
        {
            if (row.Path.Length == 0) continue;
            string[] paths;
            try { paths = VtopDeletePaths.ResolveForComparison(row.Path, row.SyncDisks); }
            catch { return false; }
            if (paths.Any(p => targets.Any(t => string.Equals(p, t, StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(t + @"\", StringComparison.OrdinalIgnoreCase) || t.StartsWith(p + @"\", StringComparison.OrdinalIgnoreCase)))) return false;
        }
        return true;
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the journal with overwrite, so readers never
    /// parse a half-written file.
    /// </summary>
    private static void SaveJournal(string root, VtopCatalogGame game, VtopInstalledGame row, string[] paths, string phase)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "logs", "vtop-game-control");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, game.UniversalId.ToString(CultureInfo.InvariantCulture) + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { AtUtc = DateTime.UtcNow, phase, installation = root, game = game.Name, row, paths }));
        File.Move(path + ".tmp", path, true);
    }
}
