/*
 * Turns the ForePatch games.json file into the game snapshot and carries out deletes of listed
 * games. ReadAsync and ControlAsync each reload the file through Load on the thread pool.
 * ReadAsync also records which ready network drives the listed paths sit on, in a static array
 * that NetworkDisks hands out until the next successful read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ElbeDex;

namespace PcCafeMonitorAgent;

/// <summary>
/// Reads the ForePatch patch program's game list: <c>games.json</c> in its folder
/// (PCCAFE_FOREPATCH_DIR, else <c>C:\ForePatch</c>), an array of
/// <c>{"id","name","path","size","updated"}</c>. The network drives its games live on are kept from
/// the last read for the host metrics. A delete removes a listed game's folder.
/// </summary>
internal sealed class ForePatchGameReader
{
    internal sealed record ControlResult(bool Success, string Code, string Message);
    private sealed record Game(string Id, string Name, string Path, long? Size, string Updated);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared by all instances and replaced whole by each successful read, so NetworkDisks returns
    /// one complete array.
    /// </summary>
    private static JsonArray _networkDisks = [];

    internal static string Folder => Environment.GetEnvironmentVariable("PCCAFE_FOREPATCH_DIR") is { Length: > 0 } folder ? folder : @"C:\ForePatch";

    /// <summary>The network drives of the last read, as HostMetrics lists drives.</summary>
    public static JsonArray NetworkDisks() => Volatile.Read(ref _networkDisks);

    private static Game[] Load()
    {
        var path = Path.Combine(Folder, "games.json");
        // The size is checked before reading, so a file over 16 MiB (16,777,216 bytes) is refused
        // without being loaded. A JSON null becomes an empty list.
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("games.json too large");
        return JsonSerializer.Deserialize<Game[]>(File.ReadAllText(path), Json) ?? [];
    }

    public Task<VtopGameSnapshot> ReadAsync(CancellationToken ct) => Task.Run(() =>
    {
        if (!File.Exists(Path.Combine(Folder, "games.json"))) return new VtopGameSnapshot("not-installed", "ForePatch가 설치되어 있지 않습니다.", null, []);
        try
        {
            var games = Load();
            var disks = new JsonArray();
            // A path such as d:\Games\X yields 'D'. Paths without a drive letter yield '\0', which
            // the letter filter drops, and Distinct probes each drive once.
            foreach (var letter in games.Select(g => g.Path.Length > 1 && g.Path[1] == ':' ? char.ToUpperInvariant(g.Path[0]) : '\0').Where(char.IsAsciiLetter).Distinct())
            {
                var drive = new DriveInfo(letter + ":\\");
                if (drive.DriveType == DriveType.Network && drive.IsReady)
                    disks.Add(NetworkDriveMetrics.Entry(letter.ToString(), drive.TotalSize, drive.TotalFreeSpace));
            }
            // Reached only after every drive is probed; a failed read leaves the previous drive
            // list in place.
            Volatile.Write(ref _networkDisks, disks);
            // At most 2000 games go into the snapshot, and the flag after the list is true when
            // more were listed.
            return new VtopGameSnapshot("ready", string.Empty, DateTime.UtcNow,
                games.Take(2000).Select(g => new VtopGameInfo("forepatch:" + g.Id, g.Name, g.Path, g.Size, 3, g.Updated, Source: "forepatch",
                    StatusText: "설치 완료", CanDelete: true)).ToArray(), games.Length > 2000,
                Sources: [new PatchGameSource("forepatch", "ready")]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return new VtopGameSnapshot("failed", "ForePatch 게임 목록을 읽지 못했습니다: " + ex.Message, null, []);
        }
    }, ct);

    public Task<ControlResult> ControlAsync(string id, string action, string expectedPath, Func<bool> stillAllowed, CancellationToken ct) => Task.Run(() =>
    {
        if (action != "delete") return new ControlResult(false, "unsupported", "ForePatch 게임은 삭제만 연동합니다.");
        try
        {
            // The list is reread so the delete acts on the current file. Duplicate ids make
            // SingleOrDefault throw InvalidOperationException, which the catch turns into
            // "failed".
            var game = Load().SingleOrDefault(g => g.Id == id);
            if (game is null) return new ControlResult(false, "not-found", "ForePatch 목록에서 게임을 찾지 못했습니다.");
            // The comparison is exact apart from surrounding spaces, so a change only in letter
            // case also counts as changed.
            if (!string.Equals(game.Path.Trim(), expectedPath.Trim(), StringComparison.Ordinal))
                return new ControlResult(false, "changed", "설치 경로가 변경되었습니다. 목록을 새로고침해 주세요.");
            VtopDeletePaths.Delete(VtopDeletePaths.Normalize(game.Path), () =>
            {
                // Whenever VtopDeletePaths.Delete invokes this check, a lost permission ends as a
                // failed result. Cancellation throws OperationCanceledException, which the catch
                // does not take, so the task ends cancelled.
                if (!stillAllowed()) throw new InvalidOperationException("업체 연결이 변경되었습니다.");
                ct.ThrowIfCancellationRequested();
            });
            return new ControlResult(true, "completed", "게임 폴더를 삭제했습니다.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or InvalidOperationException)
        {
            return new ControlResult(false, "failed", "삭제하지 못했습니다: " + ex.Message);
        }
    }, ct);
}
