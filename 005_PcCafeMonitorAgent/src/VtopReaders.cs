using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElbeDex;
using FirebirdSql.Data.FirebirdClient;

namespace PcCafeMonitorAgent;

/// <summary>One row of the VTOP (HxD) GAMES table.</summary>
internal sealed record VtopInstalledGame(string Id, string Name, string Path, int? Status, string SyncDisks, int? SyncState);

internal sealed record PatchGameSource(string Source, string State);
internal sealed record PatchGameUpdate(string Name, string Version, DateTime AtUtc);

/// <summary>A patch program's game list; State is "ready", "not-installed" or "failed".</summary>
internal sealed record VtopGameSnapshot(
    string State,
    string Message,
    DateTime? CollectedAtUtc,
    IReadOnlyList<VtopGameInfo> Games,
    bool Truncated = false,
    string SizeUnit = "bytes",
    IReadOnlyList<PatchGameSource>? Sources = null,
    IReadOnlyList<PatchGameUpdate>? Updates = null,
    string UpdateHistoryState = "");

/// <summary>Reads the games VTOP (HxD) has installed from its Firebird database.</summary>
internal sealed class VtopGameReader
{
    internal static readonly FbTransactionOptions ReadOptions = new()
    {
        TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.NoWait
    };

    /// <summary>PCCAFE_VTOP_DB when set, else the first *.fdb in HxDServer or HxD on a ready fixed drive.</summary>
    internal static string? FindDatabase()
    {
        if (Environment.GetEnvironmentVariable("PCCAFE_VTOP_DB") is { Length: > 0 } configured) return File.Exists(configured) ? configured : null;
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            foreach (var folder in new[] { "HxDServer", "HxD" }.Select(name => Path.Combine(drive.RootDirectory.FullName, name)).Where(Directory.Exists))
                if (Directory.EnumerateFiles(folder, "*.fdb").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault() is { } database)
                    return database;
        return null;
    }

    public async Task<VtopGameSnapshot> ReadAsync(string user, string password, CancellationToken ct)
    {
        var database = FindDatabase();
        if (database is null) return new("not-installed", "VTOP(HxD)이 설치되어 있지 않습니다.", null, []);
        try
        {
            var rows = await new VtopGameDatabase(database,
                Environment.GetEnvironmentVariable("PCCAFE_VTOP_DB_USER") ?? user,
                Environment.GetEnvironmentVariable("PCCAFE_VTOP_DB_PASSWORD") ?? password).ReadAsync(ct).ConfigureAwait(false);
            return new("ready", string.Empty, DateTime.UtcNow,
                rows.Select(r => new VtopGameInfo(r.Id, r.Name, r.Path, null, r.Status, string.Empty, Source: "vtop")).ToArray());
        }
        catch (IOException ex)
        {
            return new("failed", "VTOP 게임 목록을 읽지 못했습니다: " + (ex.InnerException?.Message ?? ex.Message), null, []);
        }
    }
}

/// <summary>
/// JSON-RPC 2.0 over HTTP to the VTOP download service on 127.0.0.1 (port PCCAFE_VTOP_RPC_PORT,
/// 17711 unless set). Root is the VTOP installation folder, the database's folder.
/// </summary>
internal sealed class VtopLocalRpc
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri _endpoint;
    private long _id;

    private VtopLocalRpc(string root, Uri endpoint)
    {
        Root = root;
        _endpoint = endpoint;
    }

    public string Root { get; }

    public static async Task<VtopLocalRpc> ConnectAsync(string database, CancellationToken ct)
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("PCCAFE_VTOP_RPC_PORT"), out var configured) ? configured : 17711;
        var rpc = new VtopLocalRpc(Path.GetDirectoryName(Path.GetFullPath(database))!, new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/"));
        // The connection counts as made once the service answers its cheapest query.
        await rpc.CallAsync("downloader.query-system-config", new { }, ct).ConfigureAwait(false);
        return rpc;
    }

    public async Task<JsonElement> CallAsync(string method, object parameters, CancellationToken ct)
    {
        using var response = await Http.PostAsJsonAsync(_endpoint,
            new { jsonrpc = "2.0", id = Interlocked.Increment(ref _id), method, @params = parameters }, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
            throw new IOException("VTOP " + method + ": " + (error.TryGetProperty("message", out var message) ? message.GetString() : error.GetRawText()));
        return document.RootElement.GetProperty("result").Clone();
    }
}

/// <summary>
/// Reads a binary Delphi form stream ("TPF0"), as VTOP sends its game list. Properties come back
/// keyed by their object path ("GameConfiguration.GameList"); a collection is a list of
/// dictionaries, one per item.
/// </summary>
internal static class VtopDfm
{
    public static Dictionary<string, object?> Read(byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data, false));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "TPF0") throw new InvalidDataException("Not a form stream");
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        ReadObject(reader, string.Empty, result);
        return result;
    }

    private static void ReadObject(BinaryReader reader, string parent, Dictionary<string, object?> result)
    {
        if ((Peek(reader) & 0xF0) == 0xF0)
        {
            // Filer flags; an inline position follows when bit 2 is set.
            if ((reader.ReadByte() & 2) != 0) ReadValue(reader);
        }
        ShortString(reader);
        var name = ShortString(reader);
        var path = parent.Length == 0 ? name : parent + "." + name;
        ReadProperties(reader, path, result);
        while (Peek(reader) is not (0 or -1)) ReadObject(reader, path, result);
        reader.ReadByte();
    }

    private static void ReadProperties(BinaryReader reader, string path, Dictionary<string, object?> result)
    {
        string property;
        while ((property = ShortString(reader)).Length > 0) result[path + "." + property] = ReadValue(reader);
    }

    private static int Peek(BinaryReader reader)
    {
        var next = reader.BaseStream.ReadByte();
        if (next >= 0) reader.BaseStream.Position--;
        return next;
    }

    private static string ShortString(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));

    private static object? ReadValue(BinaryReader reader)
    {
        var type = reader.ReadByte();
        switch (type)
        {
            case 0: case 13: return null;
            case 1:
                var list = new List<object?>();
                while (Peek(reader) is not (0 or -1)) list.Add(ReadValue(reader));
                reader.ReadByte();
                return list;
            case 2: return (long)reader.ReadSByte();
            case 3: return (long)reader.ReadInt16();
            case 4: return (long)reader.ReadInt32();
            case 5: reader.ReadBytes(10); return null;
            case 6: return Ansi.GetString(reader.ReadBytes(reader.ReadByte()));
            case 7: return ShortString(reader);
            case 8: return false;
            case 9: return true;
            case 10: return reader.ReadBytes(reader.ReadInt32());
            case 11:
                var set = new List<object?>();
                string member;
                while ((member = ShortString(reader)).Length > 0) set.Add(member);
                return set;
            case 12: return Ansi.GetString(reader.ReadBytes(reader.ReadInt32()));
            case 14:
                var items = new List<Dictionary<string, object?>>();
                while (Peek(reader) is not (0 or -1))
                {
                    if (Peek(reader) is 2 or 3 or 4) ReadValue(reader);
                    if (reader.ReadByte() != 1) throw new InvalidDataException("Collection item expected");
                    var item = new Dictionary<string, object?>(StringComparer.Ordinal);
                    string field;
                    while ((field = ShortString(reader)).Length > 0) item[field] = ReadValue(reader);
                    items.Add(item);
                }
                reader.ReadByte();
                return items;
            case 15: return (double)reader.ReadSingle();
            case 16: return reader.ReadInt64() / 10000m;
            case 17: case 21: return reader.ReadDouble();
            case 18: return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32() * 2));
            case 19: return reader.ReadInt64();
            case 20: return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            default: throw new InvalidDataException("Unknown value type " + type);
        }
    }

    /// <summary>VTOP is a Korean program: its ANSI strings are code page 949.</summary>
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(949)!;
}

internal static partial class VtopCatalog
{
    /// <summary>
    /// The catalogue: one game per line of VTOP's torrent list,
    /// <c>Name|ID|UniversalID|Version|Size|LastUpdatedDate|Clicked|RelativePath</c>. The install path
    /// comes from the game's row in the DFM game list (its DestinationPath), else from the system
    /// config's DefaultGamePath plus the relative path; only games with a DFM row have install
    /// metadata. Like Tasks, one malformed line rejects the whole list.
    /// </summary>
    internal static VtopCatalogGame[] Parse(string text, JsonElement system, Dictionary<string, object?> dfm)
    {
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length > 2000) throw new InvalidDataException();
        var rows = dfm.GetValueOrDefault("GameConfiguration.GameList") as List<Dictionary<string, object?>> ?? [];
        var root = system.ValueKind == JsonValueKind.Object && system.TryGetProperty("DefaultGamePath", out var value) ? value.GetString() ?? "" : "";
        return lines.Select(line =>
        {
            var f = line.Split('|');
            if (f.Length != 8 || f[0].Length is < 1 or > 200 || !int.TryParse(f[1], out var id) || !int.TryParse(f[2], out var universalId) ||
                !long.TryParse(f[3], out var version) || !long.TryParse(f[4], out var size) ||
                !double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var updated) || !long.TryParse(f[6], out var clicks))
                throw new InvalidDataException();
            var row = rows.FirstOrDefault(r => Convert.ToInt64(r.GetValueOrDefault("UniversalID"), CultureInfo.InvariantCulture) == universalId);
            var install = Convert.ToString(row?.GetValueOrDefault("DestinationPath"), CultureInfo.InvariantCulture) ?? "";
            if (install.Length == 0 && root.Length > 0 && f[7].Length > 0) install = root.TrimEnd('\\') + "\\" + f[7].TrimStart('\\');
            return new VtopCatalogGame(id, universalId, f[0], version, size, updated, clicks, f[7], install, row is not null);
        }).ToArray();
    }
}

/// <summary>The two recovery shapes a VTOP game delete runs through.</summary>
internal static class VtopDeleteRecovery
{
    /// <summary>Stops, deletes, and always runs the restart afterwards, even when a step failed.</summary>
    public static async Task WithRestartAsync(Func<Task> stop, Func<Task> delete, Func<Task> restart)
    {
        try
        {
            await stop().ConfigureAwait(false);
            await delete().ConfigureAwait(false);
        }
        finally
        {
            await restart().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits until the game's own patch is idle and runs the plain delete. When that fails on I/O
    /// (files in use, a patch started meanwhile), waits until every patch is idle and runs the
    /// fallback through a restart of the patch client. Returns true when the restart path ran.
    /// </summary>
    public static async Task<bool> RunOperationAsync(Func<bool, Task<bool>> idle, Func<Task> delete, Func<Task> restart,
        Action<string> phase, Func<CancellationToken, Task> wait, CancellationToken ct)
    {
        while (!await idle(false).ConfigureAwait(false))
        {
            phase("waiting");
            await wait(ct).ConfigureAwait(false);
        }
        try
        {
            await delete().ConfigureAwait(false);
            return false;
        }
        catch (IOException) { }
        while (!await idle(true).ConfigureAwait(false))
        {
            phase("waiting");
            await wait(ct).ConfigureAwait(false);
        }
        phase("restarting");
        await restart().ConfigureAwait(false);
        return true;
    }
}
