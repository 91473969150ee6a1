/*
 * Stores and prunes reward-related data in PostgreSQL inside a transaction supplied by the caller.
 * The data covers an encrypted list of pending grant chat notices in the meta table, reward-grant
 * chat messages in pc_messages, and per-member reward history rows in pccafe_reward_history_v2.
 * Payloads written here are encrypted with the supplied key and decrypted on read. The history
 * writer replaces one member's rows in each section with the submitted set and checks who owns
 * every record id. It then shifts the section counts in the shared envelope so they match the
 * rows, and it reports conflicts as exceptions specific to the area.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex
{
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Returns the notice list stored under RewardGrantChatPendingMetaKey; key is the
        /// encryption key, not the meta key. A missing row, a value that is not a string, or an
        /// empty string yields an empty list; any other value must decrypt and deserialize, or the
        /// exception propagates.
        /// </summary>
        private static List<PendingRewardGrantChatNotice> ReadPendingRewardGrantChatNotices(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key=@key;";
            command.Parameters.AddWithValue("key", RewardGrantChatPendingMetaKey);
            if (command.ExecuteScalar() is not string payload || payload.Length == 0) return [];
            return DeserializePendingRewardGrantChatNotices(payload, key);
        }

        /// <summary>
        /// Picks one of two decryption paths by payload length: strings of 44 characters or fewer
        /// are decrypted to a string with Decrypt, and longer ones go through JsonDecryptReader. A
        /// null JSON result becomes an InvalidDataException.
        /// </summary>
        private static List<PendingRewardGrantChatNotice> DeserializePendingRewardGrantChatNotices(string payload, string key)
        {
            if (payload != null && payload.Length <= 44)
            {
                return JsonSerializer.Deserialize<List<PendingRewardGrantChatNotice>>(
                           EncryptionServices.Decrypt(payload, key), SerializerOptions)
                       ?? throw new InvalidDataException("게임 미션 지급 알림 대기 목록을 읽을 수 없습니다.");
            }
            using var reader = new EncryptionServices.JsonDecryptReader(key);
            return reader.Deserialize<List<PendingRewardGrantChatNotice>>(payload, SerializerOptions)
                   ?? throw new InvalidDataException("게임 미션 지급 알림 대기 목록을 읽을 수 없습니다.");
        }

        /// <summary>
        /// Overwrites the whole pending list by serializing it, encrypting it with key and
        /// upserting it under the meta key the reader uses. An empty list is therefore stored as an
        /// encrypted empty JSON array rather than deleted.
        /// </summary>
        private static void WritePendingRewardGrantChatNotices(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            IReadOnlyList<PendingRewardGrantChatNotice> pending)
        {
            var payload = JsonSerializer.Serialize(pending, SerializerOptions);
            UpsertMeta(connection, transaction, RewardGrantChatPendingMetaKey, EncryptionServices.Encrypt(payload, key));
        }

        private static void DeleteRetiredRewardGrantChatMessages(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            IEnumerable<string> retiredIds)
        {
            // Ids are normalized to at most 100 characters and compared case-insensitively;
            // entries that normalize to empty are dropped, and if none remain no query runs.
            var retired = retiredIds.Select(id => InputSecurity.NormalizeMemberIdentifier(id, 100, "")).Where(id => id.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (retired.Count == 0) return;
            using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // FOR UPDATE locks every candidate row until the transaction ends, so the set examined
            // here is the set deleted below. The LIKE prefix only narrows the scan, and
            // IsRewardGrantId makes the actual decision.
            select.CommandText = "SELECT row_key,payload FROM pc_messages WHERE row_key LIKE 'rwchat%' FOR UPDATE;";
            var ids = new List<string>();
            using (var reader = select.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    if (!RewardGrantChatMessage.IsRewardGrantId(id)) continue;
                    // Rows that fail to decrypt are skipped instead of failing the whole cleanup.
                    var payload = TryDecryptPayload(reader.GetString(1), key);
                    if (payload is null) continue;
                    try
                    {
                        // A row is collected only when its decrypted message id equals the row
                        // key, the message is a reward grant, and its normalized member is
                        // retired; malformed JSON is ignored.
                        if (JsonSerializer.Deserialize<PcMessageSnapshot>(payload, SerializerOptions) is { } message
                            && message.MessageId == id
                            && RewardGrantChatMessage.IsRewardGrant(message)
                            && retired.Contains(InputSecurity.NormalizeMemberIdentifier(message.MemberId, 100, "")))
                            ids.Add(id);
                    }
                    catch (JsonException)
                    {
                    }
                }
            if (ids.Count == 0) return;
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            // One statement deletes all collected keys through a PostgreSQL array parameter.
            delete.CommandText = "DELETE FROM pc_messages WHERE row_key=ANY(@ids);";
            delete.Parameters.AddWithValue("ids", ids.ToArray());
            delete.ExecuteNonQuery();
        }

        /// <summary>
        /// Empties a PC's message thread if it holds anything that does not belong to memberId and
        /// returns the number of deleted rows. It returns 0 when every message belongs to that
        /// member or the PC has no messages.
        /// </summary>
        private static int ClearDifferentRewardGrantChatConversation(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string pcNumber,
            string memberId)
        {
            var mustClear = false;
            using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // The rows are locked for the transaction, so the delete acts on the same set that
                // was examined.
                select.CommandText = "SELECT payload FROM pc_messages WHERE pc_number=@pc FOR UPDATE;";
                select.Parameters.AddWithValue("pc", pcNumber);
                using var reader = select.ExecuteReader();
                while (reader.Read())
                {
                    var payload = TryDecryptPayload(reader.GetString(0), key);
                    PcMessageSnapshot? message = null;
                    if (payload is not null)
                        try { message = JsonSerializer.Deserialize<PcMessageSnapshot>(payload, SerializerOptions); }
                        catch (JsonException) { }
                    // A message that fails to decrypt or parse counts as foreign, so one
                    // unreadable row clears the whole thread. Member ids are normalized to 80
                    // characters here.
                    if (message is null || !SameProductMileageMember(
                            InputSecurity.NormalizeMemberIdentifier(message.MemberId, 80, ""), memberId))
                        mustClear = true;
                }
            }
            if (!mustClear) return 0;
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            // The whole thread is deleted, including the messages that do belong to memberId.
            delete.CommandText = "DELETE FROM pc_messages WHERE pc_number=@pc;";
            delete.Parameters.AddWithValue("pc", pcNumber);
            return delete.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces memberId's rows in each listed section with the rows in document. New or
        /// changed rows are upserted, rows whose JSON has the same SHA-256 as the stored row are
        /// left alone, and stored rows missing from document are deleted. Envelope counts are then
        /// shifted by the difference, and the envelope is rewritten only if counts or state
        /// changed.
        /// </summary>
        private static void WriteRewardHistoryMemberDocument(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string metaKey,
            string area,
            JsonObject document,
            JsonObject empty,
            string[] sections,
            string memberId,
            bool writeConfiguration = false)
        {
            // A blank member id is rejected before any authorization or database work.
            if (string.IsNullOrWhiteSpace(memberId))
                throw RewardHistoryMemberConflict(area, "보상 회원을 확인해 주세요.");
            AuthorizeRewardHistoryWriter(connection, transaction);
            // If the rows.v2 meta entry is absent, the full document is read and written once
            // through the whole-document path before the per-member writes; otherwise
            // EnsureRewardHistoryRows runs.
            if (!HasRewardHistoryMeta(connection, transaction, metaKey + ".rows.v2"))
            {
                var initialSections = area == "reward" ? RewardHistorySections : sections;
                var initial = ReadRewardHistoryDocument(
                    connection, transaction, key, metaKey, area, empty, initialSections, null, null, false, null, false);
                // For product-mileage the document is round-tripped through
                // ProductMileageLedgerSnapshot, so what gets written has that type's shape.
                if (area == "product-mileage")
                    initial = JsonSerializer.SerializeToNode(
                        JsonSerializer.Deserialize<ProductMileageLedgerSnapshot>(initial, SerializerOptions),
                        SerializerOptions)!.AsObject();
                WriteRewardHistoryDocument(connection, transaction, key, metaKey, area, initial, empty,
                    initialSections, null, null);
            }
            else EnsureRewardHistoryRows(connection, transaction);
            var envelope = ReadRewardHistoryEnvelope(connection, transaction, key, metaKey, null)
                           ?? throw new InvalidDataException("상품마일리지 원장 설정이 손상되었습니다.");
            var counts = envelope["counts"] as JsonObject
                         ?? throw new InvalidDataException("상품마일리지 이력 개수가 누락되었습니다.");
            // These copies are taken before the section loop and compared at the end to decide
            // whether the envelope must be written.
            var originalCounts = (JsonObject)counts.DeepClone();
            JsonNode? originalState = envelope["state"]?.DeepClone();
            foreach (var section in sections)
            {
                if (document[section] is not JsonArray values)
                    throw new InvalidDataException("상품마일리지 이력 구분이 누락되었습니다.");
                // In payments, order ids are unique regardless of case, so "A1" and "a1" in one
                // submission count as duplicates; the other sections compare ids exactly.
                var submitted = new Dictionary<string, JsonObject>(
                    section == "payments" ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (var node in values)
                {
                    // Every submitted row must carry this member's id, and a single foreign row
                    // aborts the whole write.
                    if (node is not JsonObject row || !SameProductMileageMember(
                            HistoryText(row, "memberId", "MemberId"), memberId))
                        throw RewardHistoryMemberConflict(area, "다른 회원의 보상 이력을 저장할 수 없습니다.");
                    var identifier = HistoryText(row, RewardHistoryIdentityField(section));
                    if (identifier.Length == 0 || !submitted.TryAdd(identifier, row))
                        throw new InvalidDataException("상품마일리지 거래 번호가 누락되거나 중복되었습니다.");
                }
                var exactIds = submitted.Keys.ToHashSet(StringComparer.Ordinal);
                // Holds the member's stored rows for this section, keyed by record id with their
                // hash and sort order. It is used to skip unchanged rows, keep positions and find
                // deletions.
                var existing = new Dictionary<string, (string Hash, long Order)>(StringComparer.Ordinal);
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = transaction;
                    select.CommandText = "SELECT record_id,payload_hash,sort_order FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section AND lower(member_id)=lower(@member);";
                    select.Parameters.AddWithValue("area", area);
                    select.Parameters.AddWithValue("section", section);
                    select.Parameters.AddWithValue("member", memberId.Trim());
                    using var reader = select.ExecuteReader();
                    while (reader.Read())
                        existing.Add(reader.GetString(0), (reader.GetString(1), reader.GetInt64(2)));
                }
                if (submitted.Count > 0)
                {
                    using var exactOwner = connection.CreateCommand();
                    exactOwner.Transaction = transaction;
                    // Finds every stored row in this area and section that uses a submitted id,
                    // whatever its member. Any hit owned by another member, or whose stored id
                    // differs from the submitted one only in case (payments), raises a conflict
                    // before anything is written.
                    exactOwner.CommandText =
                        "SELECT record_id,member_id FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section AND " +
                        (section == "payments" ? "lower(record_id)=ANY(@ids);" : "record_id=ANY(@ids);");
                    exactOwner.Parameters.AddWithValue("area", area);
                    exactOwner.Parameters.AddWithValue("section", section);
                    exactOwner.Parameters.AddWithValue("ids",
                        section == "payments"
                            ? submitted.Keys.Select(id => id.ToLowerInvariant()).ToArray()
                            : submitted.Keys.ToArray());
                    using var reader = exactOwner.ExecuteReader();
                    while (reader.Read())
                        if (!SameProductMileageMember(reader.GetString(1), memberId)
                            || !exactIds.Contains(reader.GetString(0)))
                            throw RewardHistoryMemberConflict(area, "다른 지급 또는 주문에 사용한 보상 거래 번호입니다.");
                }
                long order;
                using (var next = connection.CreateCommand())
                {
                    next.Transaction = transaction;
                    // Gives the next free sort position across all members in the section; with no
                    // rows, COALESCE yields -1, so the first new row gets 0.
                    next.CommandText = "SELECT COALESCE(MAX(sort_order),-1)+1 FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section;";
                    next.Parameters.AddWithValue("area", area);
                    next.Parameters.AddWithValue("section", section);
                    order = (long)next.ExecuteScalar()!;
                }
                // The batch is reused across flushes and is disposed in finally, even when a
                // conflict is thrown.
                var batch = new NpgsqlBatch(connection, transaction);
                try
                {
                    foreach (var (id, row) in submitted)
                    {
                        var payload = row.ToJsonString();
                        var hash = Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
                        var found = existing.TryGetValue(id, out var old);
                        // Only new rows, or rows whose payload hash changed, are sent; an
                        // identical resubmission issues no writes.
                        if (!found || old.Hash != hash)
                        {
                            // DO UPDATE fires only if the stored row belongs to the same member,
                            // compared case-insensitively. Otherwise the statement affects zero
                            // rows, and the batch count check turns that into a conflict. Sort
                            // order is never changed on conflict.
                            var command = new NpgsqlBatchCommand(
                                "INSERT INTO pccafe_reward_history_v2(area,section,record_id,member_id,status,pending,recorded_at_utc,expires_at_utc,sort_order,payload,payload_hash) " +
                                "VALUES(@area,@section,@id,@member,@status,@pending,@recorded,@expires,@sort,@payload,@hash) " +
                                "ON CONFLICT(area,section,record_id) DO UPDATE SET status=EXCLUDED.status,pending=EXCLUDED.pending,recorded_at_utc=EXCLUDED.recorded_at_utc,expires_at_utc=EXCLUDED.expires_at_utc,payload=EXCLUDED.payload,payload_hash=EXCLUDED.payload_hash " +
                                "WHERE lower(pccafe_reward_history_v2.member_id)=lower(EXCLUDED.member_id);");
                            command.Parameters.AddWithValue("area", area);
                            command.Parameters.AddWithValue("section", section);
                            command.Parameters.AddWithValue("id", id);
                            command.Parameters.AddWithValue("member", memberId.Trim());
                            command.Parameters.AddWithValue("status", HistoryText(row, "status"));
                            command.Parameters.AddWithValue("pending", HistoryPending(section, row));
                            command.Parameters.AddWithValue("recorded", NpgsqlDbType.TimestampTz, (object?)HistoryDate(row, "createdAtUtc") ?? DBNull.Value);
                            command.Parameters.AddWithValue("expires", NpgsqlDbType.TimestampTz, (object?)HistoryDate(row, "expiresAtUtc") ?? DBNull.Value);
                            // Existing rows keep their position and new rows take consecutive
                            // ones; with MAX 7, for example, the first two new rows get 8 and 9.
                            command.Parameters.AddWithValue("sort", found ? old.Order : order++);
                            command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
                            command.Parameters.AddWithValue("hash", hash);
                            batch.BatchCommands.Add(command);
                            // Flushes every 250 commands to bound the batch size.
                            if (batch.BatchCommands.Count == 250) ExecuteRewardHistoryMemberBatch(batch, area);
                        }
                    }
                    if (batch.BatchCommands.Count > 0) ExecuteRewardHistoryMemberBatch(batch, area);
                    // Stored rows of this member whose ids were not submitted are removed, with
                    // ids compared ordinally.
                    var removed = existing.Keys.Where(id => !exactIds.Contains(id)).ToArray();
                    if (removed.Length > 0)
                    {
                        using var delete = connection.CreateCommand();
                        delete.Transaction = transaction;
                        delete.CommandText = "DELETE FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section AND lower(member_id)=lower(@member) AND record_id=ANY(@ids);";
                        delete.Parameters.AddWithValue("area", area);
                        delete.Parameters.AddWithValue("section", section);
                        delete.Parameters.AddWithValue("member", memberId.Trim());
                        delete.Parameters.AddWithValue("ids", removed);
                        // Fewer deleted rows than expected means another transaction changed them
                        // after they were read.
                        if (delete.ExecuteNonQuery() != removed.Length)
                            throw RewardHistoryMemberConflict(area, "보상 이력이 변경되었습니다. 다시 조회해 주세요.");
                    }
                    // Example: a count of 10, with 3 stored rows for this member and 4 submitted,
                    // becomes 10 - 3 + 4 = 11. A count below the member's stored rows is rejected
                    // as inconsistent, and checked throws on overflow.
                    var currentCount = counts[section]?.GetValue<int>() ?? 0;
                    if (currentCount < existing.Count) throw new InvalidDataException("상품마일리지 이력 개수가 일치하지 않습니다.");
                    counts[section] = checked(currentCount - existing.Count + submitted.Count);
                }
                finally { batch.Dispose(); }
            }
            // With writeConfiguration, the submitted document minus its history arrays becomes the
            // envelope state. For reward, every RewardHistorySections entry is stripped, not only
            // the sections written here.
            if (writeConfiguration)
            {
                var state = (JsonObject)document.DeepClone();
                foreach (var section in area == "reward" ? RewardHistorySections : sections)
                    state.Remove(section);
                envelope["state"] = state;
            }
            // An unchanged save skips the envelope write entirely.
            if (!JsonNode.DeepEquals(originalCounts, counts) || !JsonNode.DeepEquals(originalState, envelope["state"]))
                WriteRewardHistoryEnvelope(connection, transaction, key, metaKey, envelope);
        }

        /// <summary>
        /// Runs the queued commands and requires the total affected count to equal the command
        /// count, because each insert or permitted update affects one row. An upsert stopped by the
        /// member check lowers the total. Clearing the commands lets the same batch collect the
        /// next group.
        /// </summary>
        private static void ExecuteRewardHistoryMemberBatch(NpgsqlBatch batch, string area)
        {
            if (batch.ExecuteNonQuery() != batch.BatchCommands.Count)
                throw RewardHistoryMemberConflict(area, "보상 이력의 소유자가 변경되었습니다. 다시 조회해 주세요.");
            batch.BatchCommands.Clear();
        }

        /// <summary>
        /// Maps the area to an exception type: product-mileage gets
        /// ProductMileageConflictException, and every other area gets
        /// RewardMarketingConflictException.
        /// </summary>
        private static InvalidOperationException RewardHistoryMemberConflict(string area, string message)
        {
            return area == "product-mileage"
                ? new ProductMileageConflictException(message)
                : new RewardMarketingConflictException(message);
        }

        /// <summary>
        /// Names the JSON field that identifies a row in each section that can be written per
        /// member; any other section throws ArgumentException.
        /// </summary>
        private static string RewardHistoryIdentityField(string section)
        {
            return section switch
            {
                "grants" => "grantId",
                "payments" => "orderId",
                "discountCoupons" => "id",
                _ => throw new ArgumentException("회원별로 저장할 수 없는 이력 구분입니다.")
            };
        }

        /// <summary>
        /// If any campaign is on or the policy accrues, returns the operational state with logs,
        /// observations and trustedLinks. Otherwise it reads the reward history document directly,
        /// passing logs, on its own connection with no transaction.
        /// </summary>
        public JsonObject LoadRewardMarketingObserverState()
        {
            var operational = LoadRewardMarketingOperationalState();
            if (RewardMarketingRules.Array(operational, "campaigns").Any(c => RewardMarketingRules.Flag(c, "on"))
                || RewardMarketingRules.HasRewardMarketingAccrual(operational["policy"]))
                return LoadRewardMarketingOperationalState("logs", "observations", "trustedLinks");

            EnsureCreated();
            var key = GetCurrentEncryptionKey();
            using var connection = OpenConnection();
            return ReadRewardHistoryDocument(connection, null, key, RewardMarketingMetaKey, "reward",
                RewardMarketingRules.CreateState(), RewardHistorySections, new[] { "logs" }, null, true, null, false);
        }

        /// <summary>
        /// Returns the raw meta value, or null if the key is missing or the value is not a string.
        /// A null transaction is allowed for reads outside one.
        /// </summary>
        private static string? ReadRewardHistoryMeta(
            NpgsqlConnection connection,
            NpgsqlTransaction? transaction,
            string name)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key=@name;";
            command.Parameters.AddWithValue("name", name);
            return command.ExecuteScalar() as string;
        }
    }
}
