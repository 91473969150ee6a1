using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static readonly string[] RewardPayoutSections = ["payouts"];

    private static JsonObject CreateRewardPayoutDocument() => new() { ["payouts"] = new JsonArray() };

    /// <summary>
    /// Reads the marketing reward payouts, stored like the other reward histories (the meta
    /// document, or rows of area "payouts" once migrated). A member id limits them to that member.
    /// </summary>
    private static IReadOnlyList<MarketingRewardPayoutSnapshot> ReadRewardPayoutRows(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string key,
        string? customerCardNumber = null)
    {
        var memberId = customerCardNumber?.Trim();
        var rowsMigrated = memberId is not null
            && HasRewardHistoryMeta(connection, transaction, MarketingRewardPayoutsMetaKey + ".rows.v2");
        var document = ReadRewardHistoryDocument(
            connection, transaction, key, MarketingRewardPayoutsMetaKey, "payouts",
            CreateRewardPayoutDocument(), RewardPayoutSections, null, rowsMigrated ? memberId : null, false, null, rowsMigrated);
        var payouts = JsonSerializer.Deserialize<MarketingRewardPayoutHistorySnapshot>(document, SerializerOptions)?.Payouts
            ?? Array.Empty<MarketingRewardPayoutSnapshot>();
        return memberId is null
            ? payouts
            : payouts.Where(payout => string.Equals(payout.MemberId, memberId, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Replaces the stored payouts with the given list.
    /// </summary>
    private static void WriteRewardMarketingPayouts(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IEnumerable<MarketingRewardPayoutSnapshot> payouts)
    {
        var document = JsonSerializer.SerializeToNode(
            new MarketingRewardPayoutHistorySnapshot(payouts.ToList()),
            SerializerOptions)!.AsObject();
        WriteRewardHistoryDocument(connection, transaction, key, MarketingRewardPayoutsMetaKey, "payouts",
            document, CreateRewardPayoutDocument(), RewardPayoutSections);
    }

    /// <summary>
    /// Key rotation of the row storage of the reward histories: the envelopes and the one-time
    /// pre-row copies in meta, and the encrypted payload of every history row. The base meta values
    /// are rotated by the caller.
    /// </summary>
    private static void RotateRewardHistoryStorage(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string previousKey,
        string newKey)
    {
        foreach (var metaKey in new[] { RewardMarketingMetaKey, ProductMileageLedgerMetaKey, MarketingRewardPayoutsMetaKey })
        {
            RewriteEncryptedMetaValueForKeyRotation(connection, transaction, metaKey + ".rows.v2", previousKey, newKey);
            RewriteEncryptedMetaValueForKeyRotation(connection, transaction, metaKey + ".pre-rows.v1", previousKey, newKey);
        }

        using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT to_regclass('pccafe_reward_history_v2') IS NOT NULL;";
            if (check.ExecuteScalar() is not true)
            {
                return;
            }
        }

        var rows = new List<(string Area, string Section, string RecordId, string Payload)>();
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT area, section, record_id, payload FROM pccafe_reward_history_v2 FOR UPDATE;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
            }
        }

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE pccafe_reward_history_v2 SET payload = @payload WHERE area = @area AND section = @section AND record_id = @id;";
        foreach (var row in rows)
        {
            update.Parameters.Clear();
            update.Parameters.AddWithValue("area", row.Area);
            update.Parameters.AddWithValue("section", row.Section);
            update.Parameters.AddWithValue("id", row.RecordId);
            update.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(EncryptionServices.Decrypt(row.Payload, previousKey), newKey));
            update.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The whole reward marketing state, every section.
    /// </summary>
    public JsonObject LoadRewardMarketing()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        return ReadRewardHistoryDocument(connection, null, key, RewardMarketingMetaKey, "reward",
            RewardMarketingRules.CreateState(), RewardHistorySections);
    }

    /// <summary>
    /// Takes back what a granted log credited: the member is locked (and, for time rewards, the
    /// member's settlement lock taken first) and the log's accounting is applied in revoke mode.
    /// </summary>
    private void ApplyRewardMarketingRetractionMileage(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        JsonObject state,
        JsonNode original,
        ProductCatalogSnapshot catalog,
        DateTime nowUtc)
    {
        var memberId = RewardMarketingRules.Text(original, "memberId", "");
        if (RewardMarketingRules.Array(original, "rw").Any(reward => RewardMarketingRules.Text(reward, "type") == "time"))
        {
            AcquireFinalSettlementCommitLocks(connection, transaction, [CreateFinalSettlementOwnerLockKey("Member", memberId)]);
        }

        if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, memberId, out var member, out _, out _, out _))
        {
            throw new RewardMarketingConflictException("보상을 받은 회원을 찾을 수 없어 회수할 수 없습니다.");
        }

        ApplyRewardMarketingAccounting(connection, transaction, key, state, original.AsObject(), member, catalog, nowUtc, revoke: true);
    }
}
