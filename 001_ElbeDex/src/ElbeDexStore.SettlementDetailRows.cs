using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static SeatSettlementDetailSnapshot? ReadSeatSettlementDetailPayload(string encryptedPayload, string encryptionKey)
    {
        var detail = JsonSerializer.Deserialize<SeatSettlementDetailSnapshot>(
            EncryptionServices.Decrypt(encryptedPayload, encryptionKey),
            SerializerOptions);
        return detail is null ? null : SeatSettlementDetailDefaults.Normalize(detail);
    }

    private static void UpsertSeatSettlementDetail(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SeatSettlementDetailSnapshot detail,
        string encryptionKey)
    {
        // An upsert is a rewrite of a one-element list.
        RewriteSeatSettlementDetails(connection, transaction, [detail], encryptionKey);
    }

    private static bool TryLoadSeatSettlementDetailById(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        string settlementId,
        [NotNullWhen(true)] out SeatSettlementDetailSnapshot? detail)
    {
        // A null id becomes empty, and the id is trimmed before matching row_key exactly.
        detail = LoadSeatSettlementDetailRows(
                connection,
                transaction,
                encryptionKey,
                "SELECT payload FROM seat_settlement_details WHERE row_key = @id;",
                ("id", (settlementId ?? string.Empty).Trim()))
            .FirstOrDefault();
        return detail is not null;
    }

    /// <summary>
    /// Finds the member's settlement of the session whose ticks end the settlement id. A
    /// non-canceled one is preferred over a canceled one.
    /// </summary>
    private static bool TryLoadSeatSettlementDetailBySession(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        string memberId,
        long sessionTicks,
        [NotNullWhen(true)] out SeatSettlementDetailSnapshot? detail)
    {
        // LIKE '%:<ticks>' only narrows the rows. The parse check below keeps just ids whose final
        // session ticks equal sessionTicks. The ticks are digits, so the pattern holds no extra
        // wildcards.
        detail = LoadSeatSettlementDetailRows(
                connection,
                transaction,
                encryptionKey,
                "SELECT payload FROM seat_settlement_details WHERE lower(member_id) = lower(@memberId) AND row_key LIKE @suffix ORDER BY settled_at_utc DESC, row_key DESC;",
                ("memberId", (memberId ?? string.Empty).Trim()),
                ("suffix", "%:" + sessionTicks.ToString(CultureInfo.InvariantCulture)))
            .Where(item => TryParseFinalSettlementSessionTicks(item.SettlementId, out var ticks) && ticks == sessionTicks)
            .OrderBy(item => SettlementCancellationPolicy.IsCanceled(item))
            .FirstOrDefault();
        return detail is not null;
    }

    /// <summary>
    /// A stored settlement of the same member within 10 seconds that the duplicate rules match
    /// (the same window DeduplicateSeatSettlementDetails uses).
    /// </summary>
    private static bool TryFindDuplicateSeatSettlementDetail(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        SeatSettlementDetailSnapshot incoming,
        [NotNullWhen(true)] out SeatSettlementDetailSnapshot? duplicate)
    {
        var settledAtUtc = ParseTimestampUtc(incoming.SettledAtUtc);
        // AddSeconds throws when the result leaves the DateTime range, so within 10 seconds of
        // MinValue or MaxValue that bound stays at the settled time itself. SQL BETWEEN is
        // inclusive on both ends.
        duplicate = LoadSeatSettlementDetailRows(
                connection,
                transaction,
                encryptionKey,
                "SELECT payload FROM seat_settlement_details WHERE lower(member_id) = lower(@memberId) AND settled_at_utc BETWEEN @from AND @to ORDER BY settled_at_utc DESC, row_key DESC;",
                ("memberId", (incoming.MemberId ?? string.Empty).Trim()),
                ("from", settledAtUtc > DateTime.MinValue.AddSeconds(10) ? settledAtUtc.AddSeconds(-10) : settledAtUtc),
                ("to", settledAtUtc < DateTime.MaxValue.AddSeconds(-10) ? settledAtUtc.AddSeconds(10) : settledAtUtc))
            .Where(existing =>
                Math.Abs((ParseTimestampUtc(existing.SettledAtUtc) - settledAtUtc).TotalSeconds) <= 10d &&
                IsDuplicateSeatSettlementDetail(existing, incoming))
            .OrderBy(existing => SettlementCancellationPolicy.IsCanceled(existing))
            .FirstOrDefault();
        return duplicate is not null;
    }

    private static List<SeatSettlementDetailSnapshot> LoadSeatSettlementDetailRows(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string encryptionKey,
        string sql,
        params (string Name, object Value)[] values)
    {
        var details = new List<SeatSettlementDetailSnapshot>();
        using var command = DranedorCommand(connection, transaction, sql, values);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var detail = ReadSeatSettlementDetailPayload(reader.GetString(0), encryptionKey);
            // A payload that deserializes to null is skipped, so the list can be shorter than the
            // number of rows read.
            if (detail is not null)
            {
                details.Add(detail);
            }
        }

        return details;
    }

    /// <summary>
    /// Every stored settlement, newest first.
    /// </summary>
    public IReadOnlyList<SeatSettlementDetailSnapshot> LoadSeatSettlementDetails()
    {
        EnsureCreated();
        // One key is read up front and used to decrypt every row.
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        return LoadSeatSettlementDetailRows(
            connection,
            null,
            encryptionKey,
            "SELECT payload FROM seat_settlement_details ORDER BY settled_at_utc DESC, row_key DESC;");
    }
}
