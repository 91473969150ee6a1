/*
 * Reads the installed-game list from a local Firebird database, and deletes one game's rows once
 * its files are gone. ReadAsync tries connection character sets in turn and stores the first that
 * works in _charset. RemoveMetadataAsync reuses that charset, so a successful read should come
 * first. Deletion runs in one write transaction that commits only if the row still matches the
 * earlier read and the caller's checks pass both before and after the deletes.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Data.Common;

namespace PcCafeMonitorAgent;

internal sealed class VtopGameDatabase
{
    internal string Path { get; }
    private string _user;
    private string _password;

    public VtopGameDatabase(string database, string user, string password)
    {
        _user = user;
        _password = password;
        Path = database;
        _charset = "UTF8";
    }
    private string _charset;

    private FbConnection Connection(string charset) => new(new FbConnectionStringBuilder
    {
        DataSource = "127.0.0.1",
        Port = 3050,
        Database = Path,
        UserID = _user,
        Password = _password,
        Charset = charset,
        ConnectionTimeout = 3,
        Pooling = false,
        Dialect = 3
    }.ConnectionString);

    internal async Task<VtopInstalledGame[]> ReadAsync(CancellationToken ct)
    {
        Exception? last = null;
        // Distinct drops a repeat, so the initial UTF8 is tried once, then UNICODE_FSS, KSC_5601
        // and NONE.
        foreach (var charset in new[] { _charset, "UTF8", "UNICODE_FSS", "KSC_5601", "NONE" }.Distinct())
        {
            try
            {
                await using var connection = Connection(charset);
                await connection.OpenAsync(ct);
                await using var transaction = await connection.BeginTransactionAsync(VtopGameReader.ReadOptions, ct);
                // Fetching one row past the 2000 limit lets the loop detect an over-full table
                // instead of returning a cut list.
                await using var command = new FbCommand("SELECT FIRST 2001 ID, APP_NAME, APP_PATH, APP_STATUS, LDKDISK, APP_SYNC FROM GAMES ORDER BY ID", connection, transaction) { CommandTimeout = 5 };
                var items = new List<VtopInstalledGame>();
                await using (var r = await command.ExecuteReaderAsync(ct))
                {
                    while (await r.ReadAsync(ct))
                    {
                        // The general catch below records this and stops the loop, so the caller
                        // gets an IOException wrapping it.
                        if (items.Count >= 2000) throw new InvalidDataException("Truncated database");
                        items.Add(new(Text(0), Text(1), Text(2), Number(3), Text(4), Number(5)));
                        // A null result becomes an empty string, and Number parses this text, so
                        // "3" gives 3 while "" gives null.
                        string Text(int i) => Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
                        int? Number(int i) => int.TryParse(Text(i), out var x) ? x : null;
                    }
                }
                await transaction.CommitAsync(ct);
                // The charset is stored only after commit, so later calls start with one known to
                // work.
                _charset = charset;
                return items.ToArray();
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException x) when (charset != "NONE" && (x.Message.Contains("character set", StringComparison.OrdinalIgnoreCase) || x.Message.Contains("transliteration", StringComparison.OrdinalIgnoreCase))) { }
            catch (Exception x) { last = x; break; }
        }
        // A charset error on NONE is not skipped, so it reaches the general catch and becomes the
        // inner exception here.
        throw new IOException("Database unavailable", last);
    }
    internal async Task RemoveMetadataAsync(VtopInstalledGame expected, string[] paths, Action authorize, CancellationToken ct)
    {
        authorize();
        if (!paths.All(VtopDeletePaths.IsAbsent)) throw new IOException("Game files still exist");
        await using var connection = Connection(_charset);
        await connection.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion }, ct);
        // The WHERE clause repeats every field the caller read, so a row changed since then
        // matches nothing and the count check throws.
        await using (var command = new FbCommand("DELETE FROM GAMES WHERE ID = @id AND APP_NAME = @name AND APP_PATH = @path AND APP_STATUS = 3 AND (APP_SYNC = 0 OR APP_SYNC IS NULL) AND COALESCE(LDKDISK, '') = @sync", connection, transaction) { CommandTimeout = 5 })
        {
            command.Parameters.AddWithValue("@id", expected.Id);
            command.Parameters.AddWithValue("@name", expected.Name);
            command.Parameters.AddWithValue("@path", expected.Path);
            command.Parameters.AddWithValue("@sync", expected.SyncDisks);
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new InvalidDataException("Game changed during deletion");
        }
        await using (var groups = new FbCommand("DELETE FROM GAME_COMPUTER_GROUP WHERE GAME_ID = @id", connection, transaction) { CommandTimeout = 5 })
        {
            groups.Parameters.AddWithValue("@id", expected.Id);
            await groups.ExecuteNonQueryAsync(ct);
            // The checks are repeated after the deletes and before commit, and throwing here
            // leaves both deletes uncommitted.
            authorize();
            if (!paths.All(VtopDeletePaths.IsAbsent)) throw new IOException("Game files reappeared");
            await transaction.CommitAsync(ct);
        }
    }
}
