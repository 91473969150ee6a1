using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// The store applies the same trimming and length caps as the counter applies before sending.
    /// </summary>
    private static SeatLayoutSnapshot NormalizeSeatLayoutForSave(SeatLayoutSnapshot seat)
    {
        return CounterServerClient.NormalizeSeatLayoutForTransfer(seat);
    }

    private static string NormalizeSeatPlainText(string? value, int maxLength, bool allowLineBreaks)
    {
        return InputSecurity.NormalizePlainText(value, maxLength, allowLineBreaks);
    }

    /// <summary>
    /// Reads one seat row locked FOR UPDATE in the caller's transaction; null when the PC has no
    /// row.
    /// </summary>
    private static SeatLayoutSnapshot? LoadSeatLayoutForSettlementCommit(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        string? pcNumber)
    {
        var rowKey = (pcNumber ?? string.Empty).Trim();
        if (rowKey.Length == 0)
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM seat_layouts WHERE row_key = @rowKey FOR UPDATE;";
        command.Parameters.AddWithValue("rowKey", rowKey);
        if (command.ExecuteScalar() is not string payload || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        var seat = JsonSerializer.Deserialize<SeatLayoutSnapshot>(EncryptionServices.Decrypt(payload, encryptionKey), SerializerOptions);
        return seat is null ? null : NormalizeSeatLayoutForSave(seat);
    }

    /// <summary>
    /// Writes one seat. An existing row keeps its sort order; a new seat goes after the last one.
    /// </summary>
    private static void UpsertSeatLayout(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SeatLayoutSnapshot seat,
        string encryptionKey,
        DateTime updatedAtUtc)
    {
        var rowKey = seat.PcNumber.Trim();
        var sortOrder = ReadSeatSortOrder(connection, transaction, rowKey) ?? ReadNextSeatSortOrder(connection, transaction);
        WriteSeatLayoutRow(connection, transaction, seat, encryptionKey, sortOrder, updatedAtUtc);
    }

    private static void WriteSeatLayoutRow(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SeatLayoutSnapshot seat,
        string encryptionKey,
        int sortOrder,
        DateTime updatedAtUtc)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO seat_layouts (row_key, sort_order, payload, updated_at_utc)
            VALUES (@rowKey, @sortOrder, @payload, @updatedAtUtc)
            ON CONFLICT (row_key) DO UPDATE SET
                sort_order = EXCLUDED.sort_order,
                payload = EXCLUDED.payload,
                updated_at_utc = EXCLUDED.updated_at_utc;
            """;
        command.Parameters.AddWithValue("rowKey", seat.PcNumber.Trim());
        command.Parameters.AddWithValue("sortOrder", sortOrder);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(seat, SerializerOptions), encryptionKey));
        command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves the full seat list: only seats that are new, moved or changed are written, and rows of
    /// seats no longer in the list are deleted. Returns whether anything was written.
    /// </summary>
    private static bool UpsertSeatLayoutsDelta(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<SeatLayoutSnapshot> seats,
        string encryptionKey)
    {
        var stored = new Dictionary<string, SeatLayoutRowState>(StringComparer.Ordinal);
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT row_key, sort_order, payload FROM seat_layouts FOR UPDATE;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                SeatLayoutSnapshot? seat = null;
                try
                {
                    seat = JsonSerializer.Deserialize<SeatLayoutSnapshot>(
                        EncryptionServices.Decrypt(reader.GetString(2), encryptionKey),
                        SerializerOptions);
                }
                catch (Exception exception) when (exception is JsonException or CryptographicException or FormatException)
                {
                    // An unreadable row is rewritten from the incoming list below.
                }

                stored[reader.GetString(0)] = new SeatLayoutRowState(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    seat is null ? null! : NormalizeSeatLayoutForSave(seat),
                    seat is null);
            }
        }

        var changed = false;
        var updatedAtUtc = DateTime.UtcNow;
        var desired = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < seats.Count; index++)
        {
            var seat = seats[index];
            var rowKey = seat.PcNumber.Trim();
            if (!desired.Add(rowKey))
            {
                throw new InvalidOperationException($"Duplicate seat number: {rowKey}");
            }

            if (stored.TryGetValue(rowKey, out var row) && !row.RequiresRewrite && row.SortOrder == index && row.Seat == seat)
            {
                continue;
            }

            WriteSeatLayoutRow(connection, transaction, seat, encryptionKey, index, updatedAtUtc);
            changed = true;
        }

        var removed = stored.Keys.Where(rowKey => !desired.Contains(rowKey)).ToArray();
        if (removed.Length > 0)
        {
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM seat_layouts WHERE row_key = ANY(@rowKeys);";
            delete.Parameters.AddWithValue("rowKeys", removed);
            delete.ExecuteNonQuery();
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Key rotation: every seat is written again under the new key. A seat stored under the
    /// previous key is re-read inside the transaction, so a change saved after the list was loaded
    /// is kept rather than overwritten by the older copy.
    /// </summary>
    private static void RewriteSeats(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<SeatLayoutSnapshot> seats,
        string key,
        string previousKey)
    {
        var updatedAtUtc = DateTime.UtcNow;
        foreach (var seat in seats)
        {
            var current = LoadSeatLayoutForSettlementCommit(connection, transaction, previousKey, seat.PcNumber) ?? seat;
            UpsertSeatLayout(connection, transaction, current, key, updatedAtUtc);
        }
    }

    private static IEnumerable<SeatLayoutBackupRow> ParseSeatLayoutBackupRows(string restoreOutput, string? backupEncryptionKey)
    {
        // seat_layouts columns: row_key, sort_order, payload, updated_at_utc.
        foreach (var row in ParseBackupCopyRows(restoreOutput, "seat_layouts"))
        {
            if (row.Length < 3 || string.IsNullOrWhiteSpace(row[2])
                || !int.TryParse(row[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sortOrder))
            {
                continue;
            }

            string json;
            try
            {
                json = EncryptionServices.Decrypt(row[2], backupEncryptionKey!);
            }
            catch
            {
                json = row[2];
            }

            var seat = JsonSerializer.Deserialize<SeatLayoutSnapshot>(json, SerializerOptions);
            if (seat is not null)
            {
                yield return new SeatLayoutBackupRow(sortOrder, NormalizeSeatLayoutForSave(seat));
            }
        }
    }

    /// <summary>
    /// The seat read under the locks must still be the one the cancellation was prepared from.
    /// </summary>
    private static bool IsSettlementCancellationSeatBaselineCurrent(SeatLayoutSnapshot baseline, SeatLayoutSnapshot? current)
    {
        return current is not null && NormalizeSeatLayoutForSave(current) == baseline;
    }

    /// <summary>
    /// Reapplies the client's edits onto the freshly loaded seat: each field the client changed
    /// against the baseline takes the client's value, every other field keeps the current one.
    /// </summary>
    private static SeatLayoutSnapshot MergeSettlementCancellationSeatMutation(
        SeatLayoutSnapshot current,
        SeatLayoutSnapshot baseline,
        SeatLayoutSnapshot mutated)
    {
        var merged = current with { };
        foreach (var property in typeof(SeatLayoutSnapshot).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanWrite)
            {
                continue;
            }

            var mutatedValue = property.GetValue(mutated);
            if (!Equals(property.GetValue(baseline), mutatedValue))
            {
                property.SetValue(merged, mutatedValue);
            }
        }

        return merged;
    }
}
