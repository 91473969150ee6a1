/*
 * Reads reward history from PostgreSQL in one of two layouts and keeps meta and row storage
 * consistent. In the older layout the whole history is one encrypted JSON object in meta. In the
 * row layout, meta holds only a marker array, an envelope located by the ".rows.v2" digest holds
 * state and per-section counts, and each item is an encrypted row in pccafe_reward_history_v2.
 * EnsureRewardHistoryRows creates that table, its indexes and a trigger on meta, and
 * AuthorizeRewardHistoryWriter lets the current transaction pass that trigger.
 */
using System.Data;
using System.Data.Common;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns a JSON object holding the requested sections: empty when nothing is stored, the
    /// filtered legacy object, or the envelope state with each section rebuilt from rows. sections
    /// is the allowed list, and selected, when given, narrows it.
    /// </summary>
    private static JsonObject ReadRewardHistoryDocument(NpgsqlConnection connection, NpgsqlTransaction? transaction, string key, string metaKey, string area, JsonObject empty, string[] sections, string[]? selected = null, string? memberId = null, bool pendingOnly = false, DateTime? expiresAfter = null, bool verifyScopedCounts = false)
    {
        if (transaction is null)
        {
            // With no caller transaction, the method calls itself inside a repeatable-read
            // transaction, so meta, the digest and the rows all come from one snapshot. The
            // transaction only reads and is committed at the end.
            using var transactionScope = connection.BeginTransaction(IsolationLevel.RepeatableRead);
            var scoped = ReadRewardHistoryDocument(connection, transactionScope, key, metaKey, area, empty, sections, selected, memberId, pendingOnly, expiresAfter, verifyScopedCounts);
            transactionScope.Commit();
            return scoped;
        }

        var encoded = ReadRewardHistoryMeta(connection, transaction, metaKey);
        // A non-null digest means row storage is in use. It is also the handle that
        // ReadRewardHistoryEnvelope uses below.
        var rowDigest = ReadMetaDigest(connection, transaction, metaKey + ".rows.v2");
        if (string.IsNullOrWhiteSpace(encoded))
        {
            // No meta document is valid only when there is neither a digest nor any row for this
            // area. Otherwise rows exist without their base document, so the read fails instead of
            // returning empty.
            if (rowDigest is not null || HasStoredRewardHistoryRows(connection, transaction, area))
                throw new InvalidDataException("리워드 이력 기준 문서가 누락되었습니다. 같은 시점의 전체 백업을 복구해 주세요.");
            return SelectRewardHistorySections(empty, sections, selected);
        }
        string decoded;
        try
        {
            decoded = EncryptionServices.Decrypt(encoded, key);
        }
        catch when (metaKey == MarketingRewardPayoutsMetaKey)
        {
            decoded = encoded;
        }
        var root = JsonNode.Parse(decoded);
        // An object root is the legacy layout. Here a digest or rows for the same area mean the
        // two stores were written at different times.
        if (root is JsonObject retainedLegacy)
        {
            if (rowDigest is not null || HasStoredRewardHistoryRows(connection, transaction, area))
                throw new InvalidDataException("리워드 이력 기준 문서와 행 저장 시점이 일치하지 않습니다.");
            var result = SelectRewardHistorySections(retainedLegacy, sections, selected);
            // In this format the member and pending filters run in memory. A pending item is one
            // whose "sent" is not true. When both are given, both apply, and
            // expiresAfter is ignored here.
            if (memberId is not null || pendingOnly)
                foreach (var section in sections.Where(candidate => result[candidate] is JsonArray))
                    result[section] = new JsonArray((result[section] as JsonArray)!.OfType<JsonObject>().Where(item => (!pendingOnly || item["sent"]?.GetValue<bool>() != true) && (memberId is null || string.Equals(item["memberId"]?.GetValue<string>(), memberId, StringComparison.OrdinalIgnoreCase))).Select(item => item.DeepClone()).ToArray());
            return result;
        }
        var retainedEnvelope = root as JsonArray;
        // Any non-object root must be exactly a one-element array holding the marker. Anything
        // else is an unknown format.
        if (retainedEnvelope?.Count != 1 || retainedEnvelope[0]?.ToString() != RewardHistoryMarker) throw new InvalidDataException("리워드 이력 저장 형식을 확인할 수 없습니다.");
        var envelope = rowDigest is not null ? ReadRewardHistoryEnvelope(connection, transaction, key, metaKey, rowDigest) ?? throw new InvalidDataException("리워드 이력 설정이 누락되었습니다.") : throw new InvalidDataException("리워드 이력 설정이 누락되었습니다.");
        // The state is cloned, so the sections replaced below do not alter the envelope.
        var state = envelope["state"]?.DeepClone() ?? throw new InvalidDataException("리워드 이력 설정이 손상되었습니다.");
        var retained = (JsonObject)state;
        var counts = envelope["counts"] as JsonObject ?? throw new InvalidDataException("리워드 이력 개수가 누락되었습니다.");
        // Counts every row per section for the area, without the member filter, and compares them
        // with the envelope counts. A member-scoped read therefore still detects rows missing for
        // other members. For example, an envelope count of 5 against 4 rows throws, and a section
        // with no rows counts as 0.
        if (verifyScopedCounts && memberId != null)
        {
            using var expected = connection.CreateCommand();
            expected.Transaction = transaction;
            expected.CommandText = "SELECT section,count(*)::int FROM pccafe_reward_history_v2 WHERE area=@area AND section=ANY(@sections) GROUP BY section;";
            expected.Parameters.AddWithValue("area", area);
            expected.Parameters.AddWithValue("sections", selected ?? sections);
            var observed = new Dictionary<string, int>(StringComparer.Ordinal);
            using (var countReader = expected.ExecuteReader(CommandBehavior.Default))
                while (countReader.Read()) observed[countReader.GetString(0)] = countReader.GetInt32(1);
            foreach (var section in selected ?? sections) if (observed.GetValueOrDefault(section) != (counts[section]?.GetValue<int>() ?? 0)) throw new InvalidDataException("리워드 이력이 누락되었습니다. 일치하는 전체 백업을 복구해 주세요.");
        }
        // One decrypting reader is shared by every row of every section.
        using var reader = new EncryptionServices.JsonDecryptReader(key);
        foreach (var section in selected ?? sections)
        {
            // Names in selected are matched ordinally against sections. Any name not in sections
            // throws before a query runs.
            if (!sections.Contains(section, StringComparer.Ordinal)) throw new ArgumentException("알 수 없는 리워드 이력 구분입니다.");
            var array = new JsonArray();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The filters become SQL clauses, and their values are bound as parameters. The
                // member match is case-insensitive through lower(). Ordering by sort_order, then
                // record_id, gives a stable order. In verify mode record_id is read as column 0
                // and payload as column 1.
                command.CommandText = (verifyScopedCounts ? "SELECT record_id,payload" : "SELECT payload") + " FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section" + (memberId is null ? "" : " AND lower(member_id)=lower(@member)") + (pendingOnly ? " AND pending" : "") + (expiresAfter is null ? "" : " AND expires_at_utc>@after") + " ORDER BY sort_order,record_id;";
                command.Parameters.AddWithValue("area", area); command.Parameters.AddWithValue("section", section);
                if (memberId is not null) command.Parameters.AddWithValue("member", memberId);
                if (expiresAfter is not null) command.Parameters.AddWithValue("after", expiresAfter.Value);
                using var rows = command.ExecuteReader();
                while (rows.Read())
                {
                    var item = reader.Parse(rows.GetString(verifyScopedCounts ? 1 : 0)) ?? throw new InvalidDataException("리워드 이력 행이 손상되었습니다.");
                    // In verify mode every row must be an object whose owner matches memberId and
                    // whose identity field equals the record_id column. With no memberId, the
                    // first row read throws.
                    if (verifyScopedCounts && (item is not JsonObject scopedItem || memberId is null || !SameProductMileageMember(HistoryText(scopedItem, "memberId", "MemberId"), memberId) || HistoryText(scopedItem, RewardHistoryIdentityField(section)) != rows.GetString(0))) throw new InvalidDataException("상품마일리지 이력의 소유자 또는 거래 번호가 일치하지 않습니다.");
                    array.Add(item);
                }
            }
            // The full count check runs only for unfiltered reads, since any filter returns a
            // subset of the stored rows.
            if (memberId is null && !pendingOnly && expiresAfter is null && array.Count != (counts[section]?.GetValue<int>() ?? 0))
                throw new InvalidDataException("리워드 이력이 누락되었습니다. 일치하는 전체 백업을 복구해 주세요.");
            retained[section] = array;
        }
        return retained;
    }

    /// <summary>
    /// Returns false when the table does not exist yet. to_regclass yields null instead of raising,
    /// so a fresh database does not fail here.
    /// </summary>
    private static bool HasStoredRewardHistoryRows(NpgsqlConnection connection, NpgsqlTransaction transaction, string area)
    {
        using var check = connection.CreateCommand();
        check.Transaction = transaction;
        check.CommandText = "SELECT to_regclass('pccafe_reward_history_v2') IS NOT NULL;";
        if (check.ExecuteScalar() is not true) return false;
        check.CommandText = "SELECT EXISTS(SELECT 1 FROM pccafe_reward_history_v2 WHERE area=@area);";
        check.Parameters.AddWithValue("area", area);
        return check.ExecuteScalar() is true;
    }

    /// <summary>
    /// Works on a deep clone and leaves source untouched. For each section, keys that differ only
    /// in case must hold deep-equal values and are merged under the exact section name. A single
    /// wrongly cased key is renamed. For example, "Payouts" plus an identical "payouts" becomes one
    /// "payouts". Unselected sections are then removed.
    /// </summary>
    private static JsonObject SelectRewardHistorySections(JsonObject source, string[] sections, string[]? selected)
    {
        var state = (JsonObject)source.DeepClone();
        foreach (var section in sections)
        {
            var names = state.Select(pair => pair.Key).Where(name => name.Equals(section, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (names.Length > 1)
            {
                var first = state[names[0]];
                if (names.Skip(1).Any(name => !JsonNode.DeepEquals(first, state[name]))) throw new InvalidDataException("리워드 이력 구분이 중복되거나 서로 다릅니다.");
                state[section] = first?.DeepClone();
                // Keeps only the exactly named key, which was just written from the first variant.
                foreach (var duplicate in names.Where(name => name != section)) state.Remove(duplicate);
            }
            if (state[section] is null)
            {
                var canonical = state.Select(pair => pair.Key).FirstOrDefault(name => name.Equals(section, StringComparison.OrdinalIgnoreCase));
                if (canonical is not null && canonical != section) { state[section] = state[canonical]?.DeepClone(); state.Remove(canonical); }
            }
            if (selected is not null && !selected.Contains(section, StringComparer.Ordinal)) state.Remove(section);
        }
        return state;
    }

    /// <summary>
    /// DDL is skipped only when the table, all five indexes and an enabled guard trigger (tgenabled
    /// O or A) already exist. The DDL itself is idempotent: IF NOT EXISTS, CREATE OR REPLACE, and
    /// dropping both trigger names before recreating the v2 trigger.
    /// </summary>
    private static void EnsureRewardHistoryRows(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT to_regclass('pccafe_reward_history_v2') IS NOT NULL\r\n  AND to_regclass('ix_reward_history_member') IS NOT NULL\r\n  AND to_regclass('ix_reward_history_pending') IS NOT NULL\r\n  AND to_regclass('ix_reward_history_page') IS NOT NULL\r\n  AND to_regclass('ix_reward_history_status_page') IS NOT NULL\r\n  AND to_regclass('ix_reward_history_identity_casefold') IS NOT NULL\r\n  AND EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid=to_regclass('meta')\r\n    AND tgname='pccafe_reward_history_meta_guard_v2' AND NOT tgisinternal AND tgenabled IN ('O','A'));";
            if (check.ExecuteScalar() is true) return;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The trigger raises error 55000 when an insert, update or delete touches one of the three
        // base keys, or their ".rows.v2" or ".pre-rows.v1" keys, while that base key's ".rows.v2"
        // row exists. The write is let through only when pccafe.reward_history_writer is 'v2'.
        command.CommandText = "CREATE TABLE IF NOT EXISTS pccafe_reward_history_v2 (\r\n  area text NOT NULL, section text NOT NULL, record_id text NOT NULL,\r\n  member_id text NOT NULL, status text NOT NULL, pending boolean NOT NULL,\r\n  recorded_at_utc timestamptz NULL, expires_at_utc timestamptz NULL,\r\n  sort_order bigint NOT NULL, payload text NOT NULL, payload_hash text NOT NULL,\r\n  PRIMARY KEY(area,section,record_id));\r\nCREATE INDEX IF NOT EXISTS ix_reward_history_member ON pccafe_reward_history_v2(area,section,lower(member_id),sort_order);\r\nCREATE INDEX IF NOT EXISTS ix_reward_history_pending ON pccafe_reward_history_v2(area,section,pending,expires_at_utc);\r\nCREATE INDEX IF NOT EXISTS ix_reward_history_page ON pccafe_reward_history_v2(area,section,sort_order DESC,record_id);\r\nCREATE INDEX IF NOT EXISTS ix_reward_history_status_page ON pccafe_reward_history_v2(area,section,status,sort_order DESC,record_id);\r\nCREATE INDEX IF NOT EXISTS ix_reward_history_identity_casefold ON pccafe_reward_history_v2(area,section,lower(record_id));\r\nCREATE OR REPLACE FUNCTION pccafe_guard_reward_history_meta() RETURNS trigger LANGUAGE plpgsql AS $$\r\nDECLARE affected_keys text[]; protected_base text;\r\nBEGIN\r\n  affected_keys := CASE WHEN TG_OP='INSERT' THEN ARRAY[NEW.meta_key]\r\n    WHEN TG_OP='DELETE' THEN ARRAY[OLD.meta_key] ELSE ARRAY[OLD.meta_key,NEW.meta_key] END;\r\n  FOREACH protected_base IN ARRAY ARRAY['rewardMarketing.state.v1','productMileage.ledger.v1','marketing.rewardPayouts'] LOOP\r\n    IF (protected_base=ANY(affected_keys) OR protected_base||'.rows.v2'=ANY(affected_keys)\r\n        OR protected_base||'.pre-rows.v1'=ANY(affected_keys))\r\n        AND EXISTS(SELECT 1 FROM meta WHERE meta_key=protected_base||'.rows.v2')\r\n        AND current_setting('pccafe.reward_history_writer',true) IS DISTINCT FROM 'v2' THEN\r\n      RAISE EXCEPTION 'Reward history rows require a compatible writer' USING ERRCODE='55000';\r\n    END IF;\r\n  END LOOP;\r\n  IF TG_OP='DELETE' THEN RETURN OLD; END IF;\r\n  RETURN NEW;\r\nEND $$;\r\nDROP TRIGGER IF EXISTS pccafe_reward_history_meta_guard ON meta;\r\nDROP TRIGGER IF EXISTS pccafe_reward_history_meta_guard_v2 ON meta;\r\nCREATE TRIGGER pccafe_reward_history_meta_guard_v2 BEFORE INSERT OR UPDATE OR DELETE ON meta\r\n  FOR EACH ROW EXECUTE FUNCTION pccafe_guard_reward_history_meta();";
        command.ExecuteNonQuery();
    }

    private static void AuthorizeRewardHistoryWriter(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The third argument true makes the setting local to the transaction. It must be called in
        // the same transaction as the meta writes, and it lapses at commit or rollback.
        command.CommandText = "SELECT set_config('pccafe.reward_history_writer','v2',true);";
        command.ExecuteScalar();
    }
}
