/*
 * Stores reward history documents as one encrypted row per record in pccafe_reward_history_v2,
 * plus an envelope that holds the non-row settings and per-section counts, and reads them back for
 * operational queries. WriteRewardHistoryDocument takes a whole document inside the caller's
 * transaction. If the meta entry exists but no envelope does, it first copies rows from the older
 * single-value form. It then upserts changed rows in batches, re-sorts moved rows through
 * AssignRewardHistorySortOrders and deletes missing ones. The readers fall back to loading the
 * whole document when the rows meta entry is absent; otherwise they query the table, using the
 * pending column that HistoryPending derives at write time.
 */
global using System.Buffers.Binary;
global using System.Collections;
global using System.Collections.Concurrent;
global using System.Data;
global using System.Data.Common;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO.Compression;
global using System.Net;
global using System.Net.Http.Json;
global using System.Net.NetworkInformation;
global using System.Net.Sockets;
global using System.Net.WebSockets;
global using System.Reflection;
global using System.Security.Cryptography;
global using System.Security.Principal;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Nodes;
global using System.Text.Json.Serialization;
global using System.Text.RegularExpressions;
global using System.Threading;
global using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// The document must carry each written section in full: any stored record missing from a
    /// section's array is deleted. Sections that are absent or not arrays are left untouched in the
    /// table and keep their previous count.
    /// </summary>
    private static void WriteRewardHistoryDocument(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string metaKey, string area, JsonObject document, JsonObject empty, string[] sections, IReadOnlyDictionary<string, string>? validatedObservationHashes = null, IReadOnlyDictionary<string, (string Hash, long Order)>? storedObservationRows = null)
    {
        AuthorizeRewardHistoryWriter(connection, transaction);
        EnsureRewardHistoryRows(connection, transaction);
        // existing is the raw value under metaKey, and meta is the versioned envelope. A value
        // with no envelope means the data has not yet been written in row form.
        var existing = ReadRewardHistoryMeta(connection, transaction, metaKey);
        var meta = ReadRewardHistoryEnvelope(connection, transaction, key, metaKey);
        // Counts start from the stored envelope, so sections skipped below keep their earlier
        // counts.
        var counts = meta == null ? new JsonObject() : (JsonObject)meta["counts"]!.DeepClone();
        if (existing != null && meta == null)
        {
            // The old-format document is read now, because the final UpsertMeta replaces the value
            // under metaKey with the row marker.
            var legacy = ReadRewardHistoryDocument(connection, transaction, key, metaKey, area, empty, sections);
            // The old value is re-encrypted and kept under metaKey + ".pre-rows.v1". ON CONFLICT
            // DO NOTHING means the first saved copy survives repeated attempts. For the payouts
            // key only, a value that fails to decrypt is treated as plaintext.
            using (var preserve = connection.CreateCommand()) { preserve.Transaction = transaction; preserve.CommandText = "INSERT INTO meta(meta_key,meta_value) VALUES(@name,@value) ON CONFLICT(meta_key) DO NOTHING;"; preserve.Parameters.AddWithValue("name", metaKey + ".pre-rows.v1"); string old; try { old = EncryptionServices.Decrypt(existing, key); } catch when (metaKey == MarketingRewardPayoutsMetaKey) { old = existing; } preserve.Parameters.AddWithValue("value", EncryptionServices.Encrypt(old, key)); preserve.ExecuteNonQuery(); }
            foreach (var name in sections)
            {
                // Sections the caller supplied win. Only absent or JSON-null sections are filled
                // from the old document.
                if (document[name] != null)
                {
                    continue;
                }
                if (legacy[name] is JsonArray legacyRows)
                {
                    document[name] = legacyRows.DeepClone();
                }
            }
        }
        foreach (var section in sections)
        {
            if (document[section] is not JsonArray rows)
            {
                continue;
            }
            // The property that serves as record_id depends on the section. For example, a
            // "payments" row is keyed by its orderId, and any section not listed falls back to
            // "id".
            var identityProperty = section switch { "deliveryOutbox" => "eventId", "trustedLinks" => "sourceId", "grants" => "grantId", "payments" => "orderId", "payouts" => "payoutKey", _ => "id" };
            IReadOnlyDictionary<string, (string Hash, long Order)> stored;
            // Callers may pass the observation rows they already loaded, which skips this query.
            // The map must match the table inside this transaction, since its keys drive the
            // deletes and order moves below.
            if (area == "reward" && section == "observations" && storedObservationRows != null)
            {
                stored = storedObservationRows;
            }
            else
            {
                var collected = new Dictionary<string, (string Hash, long Order)>(StringComparer.Ordinal);
                using (var command = connection.CreateCommand()) { command.Transaction = transaction; command.CommandText = "SELECT record_id,payload_hash,sort_order FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section;"; command.Parameters.AddWithValue("area", area); command.Parameters.AddWithValue("section", section); using var reader = command.ExecuteReader(); while (reader.Read()) { collected.Add(reader.GetString(0), (reader.GetString(1), reader.GetInt64(2))); } }
                stored = collected;
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var finalIds = new string[rows.Count];
            var storedOrders = new long?[rows.Count];
            // Every row is checked before anything is written for this section. A non-object row,
            // or an identity that is missing, non-scalar or repeated, throws InvalidDataException.
            for (var index = 0; index < rows.Count; index++)
            {
                if (rows[index] is not JsonObject row)
                {
                    throw new InvalidDataException("리워드 이력 행 형식이 올바르지 않습니다.");
                }
                var identity = HistoryText(row, identityProperty);
                if (identity.Length == 0 || !ids.Add(identity))
                {
                    throw new InvalidDataException("리워드 이력 번호가 누락되거나 중복되었습니다.");
                }
                finalIds[index] = identity;
                // Rows not yet stored get a null previous order, so AssignRewardHistorySortOrders
                // gives them new slots between the kept ones.
                storedOrders[index] = stored.TryGetValue(identity, out var previous) ? previous.Order : null;
            }
            var finalOrders = AssignRewardHistorySortOrders(storedOrders);
            // One batch is reused for the whole section. Issue sends it and clears it, and it does
            // nothing when the batch is empty.
            using var batch = new NpgsqlBatch(connection, transaction);
            void Issue()
            {
                if (batch.BatchCommands.Count != 0)
                {
                    batch.ExecuteNonQuery();
                    batch.BatchCommands.Clear();
                }
            }
            for (var index = 0; index < rows.Count; index++)
            {
                var row = (JsonObject)rows[index]!;
                var identity = finalIds[index];
                var sortOrder = finalOrders[index];
                string? rowJson = null;
                string? hash = null;
                // When an observation's pre-validated hash matches the stored hash, the row is not
                // serialized or hashed again. It is skipped entirely if its order is unchanged, or
                // only moved if it is not.
                if (area == "reward" && section == "observations" && validatedObservationHashes != null && validatedObservationHashes.TryGetValue(identity, out var verifiedHash) && stored.TryGetValue(identity, out var previous) && previous.Hash == verifiedHash)
                {
                    if (previous.Order == sortOrder)
                    {
                        continue;
                    }
                    hash = verifiedHash;
                }
                rowJson ??= row.ToJsonString();
                // The hash is uppercase hex SHA-256 over the plaintext JSON, so unchanged rows are
                // found without decrypting stored payloads.
                hash ??= Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rowJson)));
                // If the content is unchanged, at most the sort_order column is rewritten. The
                // batch is flushed every 250 commands.
                if (stored.TryGetValue(identity, out var current) && current.Hash == hash)
                {
                    if (current.Order != sortOrder)
                    {
                        var move = new NpgsqlBatchCommand("UPDATE pccafe_reward_history_v2 SET sort_order=@sort WHERE area=@area AND section=@section AND record_id=@id;");
                        move.Parameters.AddWithValue("sort", sortOrder); move.Parameters.AddWithValue("area", area); move.Parameters.AddWithValue("section", section); move.Parameters.AddWithValue("id", identity);
                        batch.BatchCommands.Add(move);
                        if (batch.BatchCommands.Count == 250) Issue();
                    }
                    continue;
                }
                rowJson ??= row.ToJsonString();
                // The upsert rewrites every derived column as well as the encrypted payload.
                // member_id, status, pending and the two timestamps are pulled from the row so
                // that queries can filter without decrypting.
                var command = new NpgsqlBatchCommand("INSERT INTO pccafe_reward_history_v2(area,section,record_id,member_id,status,pending,recorded_at_utc,expires_at_utc,sort_order,payload,payload_hash) VALUES(@area,@section,@id,@member,@status,@pending,@recorded,@expires,@sort,@payload,@hash) ON CONFLICT(area,section,record_id) DO UPDATE SET member_id=EXCLUDED.member_id,status=EXCLUDED.status,pending=EXCLUDED.pending,recorded_at_utc=EXCLUDED.recorded_at_utc,expires_at_utc=EXCLUDED.expires_at_utc,sort_order=EXCLUDED.sort_order,payload=EXCLUDED.payload,payload_hash=EXCLUDED.payload_hash;");
                command.Parameters.AddWithValue("area", area); command.Parameters.AddWithValue("section", section); command.Parameters.AddWithValue("id", identity); command.Parameters.AddWithValue("member", HistoryText(row, "memberId", "MemberId").Trim()); command.Parameters.AddWithValue("status", HistoryText(row, "status"));
                // A missing or unparsable date is stored as SQL NULL. "recorded" tries "at", then
                // "createdAtUtc", then "GrantedAtUtc".
                command.Parameters.AddWithValue("pending", HistoryPending(section, row)); command.Parameters.AddWithValue("recorded", NpgsqlTypes.NpgsqlDbType.TimestampTz, HistoryDate(row, "at", "createdAtUtc", "GrantedAtUtc") is { } recordedAt ? (object)recordedAt : DBNull.Value); command.Parameters.AddWithValue("expires", NpgsqlTypes.NpgsqlDbType.TimestampTz, HistoryDate(row, "expiresAtUtc", "ExpiresAtUtc") is { } expiresAt ? (object)expiresAt : DBNull.Value);
                command.Parameters.AddWithValue("sort", sortOrder); command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(rowJson, key)); command.Parameters.AddWithValue("hash", hash);
                batch.BatchCommands.Add(command); if (batch.BatchCommands.Count == 250) Issue();
            }
            // Any partial batch is flushed before the delete, so all upserts for this section are
            // applied first.
            Issue();
            var remove = stored.Keys.Where(id => !ids.Contains(id)).ToArray();
            if (remove.Length != 0) { using var delete = connection.CreateCommand(); delete.Transaction = transaction; delete.CommandText = "DELETE FROM pccafe_reward_history_v2 WHERE area=@area AND section=@section AND record_id=ANY(@ids);"; delete.Parameters.AddWithValue("area", area); delete.Parameters.AddWithValue("section", section); delete.Parameters.AddWithValue("ids", remove); delete.ExecuteNonQuery(); }
            counts[section] = rows.Count;
        }
        // The envelope state is the document without its row sections. The size check counts
        // characters of its JSON text.
        var state = CloneRewardHistoryConfiguration(document, sections);
        if (state.ToJsonString().Length > 12582912){ throw new ArgumentException("리워드 설정 내용이 너무 큽니다."); }
        WriteRewardHistoryEnvelope(connection, transaction, key, metaKey, new JsonObject { ["version"] = 2, ["state"] = state, ["counts"] = counts });
        // Writing the marker last replaces the old-format value, so later writes take the row path
        // instead of migrating again.
        UpsertMeta(connection, transaction, metaKey, EncryptionServices.Encrypt(new JsonArray(RewardHistoryMarker).ToJsonString(), key));
    }
    /// <summary>
    /// Keeps as many rows as possible at their stored order and renumbers only the rest. It finds a
    /// longest strictly increasing run of the stored values by binary-search patience sorting. The
    /// kept rows retain their values, and the gaps between them are filled by
    /// FillRewardHistorySortGap. For example, stored [10, null, 5, 30] keeps the 5 and the 30, and
    /// the first two rows become 5-2×step and 5-step.
    /// </summary>
    internal static long[] AssignRewardHistorySortOrders(IReadOnlyList<long?> stored)
    {
        var count = stored.Count;
        var result = new long[count];
        var chain = new int[count];
        var position = new int[count];
        var size = 0;
        for (var index = 0; index < count; index++)
        {
            position[index] = -1;
            if (stored[index] is not { } value)
            {
                continue;
            }
            var low = 0;
            var high = size;
            while (low < high)
            {
                // This midpoint is computed in unsigned arithmetic so that low+high cannot
                // overflow.
                var middle = (int)(((uint)low + (uint)high) >> 1);
                // A strict "<" means equal stored values never both join the kept run, so kept
                // orders stay strictly increasing.
                if (stored[chain[middle]] is { } current && current < value)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            if (low > 0)
            {
                // position links each entry to its predecessor in the run, and the loop at the
                // next stage follows these links back from the last chain element.
                position[index] = chain[low - 1];
            }
            chain[low] = index;
            if (low == size)
            {
                size++;
            }
        }
        var keep = new bool[count];
        for (var index = size == 0 ? -1 : chain[size - 1]; index >= 0; index = position[index])
        {
            keep[index] = true;
        }
        var unitStart = 0;
        long? lowerBound = null;
        // The scan runs one step past the end, so that the trailing gap after the last kept row is
        // filled with no upper bound.
        for (var index = 0; index <= count; index++)
        {
            if (index != count && !keep[index])
            {
                continue;
            }
            var upperBound = index == count ? (long?)null : stored[index];
            var missing = index - unitStart;
            // If any gap cannot hold its rows, every row is renumbered as index × step. That
            // discards all stored orders, so every moved row gets an UPDATE.
            if (missing > 0 && !FillRewardHistorySortGap(result, unitStart, missing, lowerBound, upperBound))
            {
                for (var renumber = 0; renumber < count; renumber++)
                {
                    result[renumber] = (long)renumber * RewardHistorySortStep;
                }
                return result;
            }
            if (index < count)
            {
                result[index] = stored[index]!.Value;
                lowerBound = result[index];
            }
            unitStart = index + 1;
        }
        return result;
    }

    /// <summary>
    /// Returns false when the values do not fit, either through checked overflow or through too
    /// little room between the bounds. With no bounds at all, which happens only when no row had a
    /// stored order, values start at 0.
    /// </summary>
    private static bool FillRewardHistorySortGap(long[] result, int start, int count, long? lower, long? upper)
    {
        try
        {
            if (!lower.HasValue && !upper.HasValue)
            {
                for (var index = 0; index < count; index++) result[start + index] = (long)index * RewardHistorySortStep;
            }
            else if (!lower.HasValue)
            {
                for (var index = 0; index < count; index++) result[start + index] = checked(upper!.Value - ((long)(count - index) * RewardHistorySortStep));
            }
            else if (!upper.HasValue)
            {
                for (var index = 0; index < count; index++) result[start + index] = checked(lower.Value + ((long)(index + 1) * RewardHistorySortStep));
            }
            else
            {
                // An interior gap needs at least count+1 room. For example, lower 10, upper 20 and
                // count 3 give span 10 and the values 12, 15 and 17 from integer division of
                // span×(i+1)/4.
                var span = (Int128)upper.Value - lower.Value;
                if (span <= count)
                {
                    return false;
                }
                for (var index = 0; index < count; index++) result[start + index] = checked((long)((Int128)lower.Value + ((span * (index + 1)) / (count + 1))));
            }
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    internal static JsonObject CloneRewardHistoryConfiguration(JsonObject document, string[] sections)
    {
        // Section names are matched case-insensitively only when the document's options ask for
        // case-insensitive property names.
        var comparer = document.Options?.PropertyNameCaseInsensitive == true ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var omitted = new HashSet<string>(sections, comparer);
        var state = new JsonObject(document.Options);
        foreach (var property in document)
        {
            if (!omitted.Contains(property.Key))
            {
                state.Add(property.Key, property.Value?.DeepClone());
            }
        }
        return state;
    }

    /// <summary>
    /// Only scalar values count. Arrays or objects under a name are skipped, and "" comes back if
    /// no name matches.
    /// </summary>
    private static string HistoryText(JsonObject row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row[name] is JsonValue value)
            {
                return value.ToString();
            }
        }
        return "";
    }

    private static DateTime? HistoryDate(JsonObject row, params string[] names)
    {
        var value = HistoryText(row, names);
        // Strings without an offset are taken as UTC, and the Kind is forced to Utc for the
        // timestamptz parameter.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date) ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : null;
    }

    /// <summary>
    /// The rule for the stored pending column depends on the section. For deliveryOutbox, "queued"
    /// and "sending" are pending, which is the same test HasPendingRewardMarketingDeliveries
    /// applies on its fallback path.
    /// </summary>
    private static bool HistoryPending(string section, JsonObject row)
    {
        return section switch
        {
            "logs" => row["recoveryRequired"]?.ToString() == "true" && HistoryText(row, "status") is "done" or "wait",
            "mileageExpiryNotices" => row["memberDeleted"]?.ToString() != "true" && row["suppressed"]?.ToString() != "true" && HistoryText(row, "clientNotifiedAtUtc").Length == 0,
            "deliveryOutbox" => HistoryText(row, "status") is "queued" or "sending",
            "discountCoupons" => row["revoked"]?.ToString() != "true" && HistoryText(row, "orderId").Length == 0,
            _ => false
        };
    }
    private static void WriteRewardMarketing(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, JsonObject state, IReadOnlyDictionary<string, string>? validatedObservationHashes = null, IReadOnlyDictionary<string, (string Hash, long Order)>? storedObservationRows = null) => WriteRewardHistoryDocument(connection, transaction, key, RewardMarketingMetaKey, "reward", state, RewardMarketingRules.CreateState(), RewardHistorySections, validatedObservationHashes, storedObservationRows);
    public JsonObject LoadRewardMarketingOperationalState(params string[] sections)
    {
        EnsureCreated(); using var connection = OpenConnection(); return ReadRewardMarketing(connection, null, GetCurrentEncryptionKey(), sections);
    }

    /// <summary>
    /// Only pending mileage-expiry notices past the expiry cutoff are loaded, and the cutoff
    /// defaults to the current UTC time. The result is completed with the deliveryOutbox entries
    /// whose eventId equals a notice id.
    /// </summary>
    public JsonObject LoadRewardMileagePendingOperationalState(DateTime? nowUtc = null)
    {
        EnsureCreated(); using var connection = OpenConnection(); var key = GetCurrentEncryptionKey();
        var notices = ReadRewardHistoryDocument(connection, null, key, RewardMarketingMetaKey, "reward", RewardMarketingRules.CreateState(), RewardHistorySections, ["mileageExpiryNotices"], pendingOnly: true, expiresAfter: nowUtc ?? DateTime.UtcNow);
        var noticeIds = RewardMarketingRules.Array(notices, "mileageExpiryNotices").Select(n => RewardMarketingRules.Text(n, "id", "")).ToHashSet(StringComparer.Ordinal);
        notices["deliveryOutbox"] = ReadRewardHistoryIdentities(connection, null, key, "deliveryOutbox", noticeIds); return notices;
    }
    private static JsonArray ReadRewardHistoryIdentities(NpgsqlConnection connection, NpgsqlTransaction? transaction, string key, string section, IEnumerable<string> identities)
    {
        // Duplicate ids are removed, and an empty request returns an empty array without touching
        // the database.
        var wanted = identities.Distinct(StringComparer.Ordinal).ToArray(); if (wanted.Length == 0){ return []; }
        if (!HasRewardHistoryMeta(connection, transaction, RewardMarketingMetaKey + ".rows.v2"))
        {
            var selected = wanted.ToHashSet(StringComparer.Ordinal);
            // Without the rows marker, the whole section is loaded and filtered in memory.
            // deliveryOutbox is matched on eventId and every other section on id.
            return [.. RewardMarketingRules.Array(ReadRewardMarketing(connection, transaction, key, [section]), section).Where(n => selected.Contains(RewardMarketingRules.Text(n, section == "deliveryOutbox" ? "eventId" : "id", ""))).Select(n => n.DeepClone())];
        }
        var result = new JsonArray();
        // Ids that match no row are simply left out. Results come back in stored sort_order, with
        // each payload decrypted.
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT payload FROM pccafe_reward_history_v2 WHERE area='reward' AND section=@section AND record_id=ANY(@ids) ORDER BY sort_order;"; command.Parameters.AddWithValue("section", section); command.Parameters.AddWithValue("ids", wanted);
        using var reader = command.ExecuteReader(); while (reader.Read()) result.Add(JsonNode.Parse(EncryptionServices.Decrypt(reader.GetString(0), key)));
        return result;
    }
    private bool HasPendingRewardMarketingDeliveries()
    {
        EnsureCreated(); var key = GetCurrentEncryptionKey(); using var connection = OpenConnection();
        // Without the rows marker, the outbox is scanned for queued or sending entries. Otherwise
        // the indexed pending flag written by HistoryPending answers the question.
        if (!HasRewardHistoryMeta(connection, null, RewardMarketingMetaKey + ".rows.v2")) return RewardMarketingRules.Array(ReadRewardMarketing(connection, null, key, ["deliveryOutbox"]), "deliveryOutbox").Any(n => RewardMarketingRules.Text(n, "status", "") is "queued" or "sending");
        using var command = connection.CreateCommand(); command.CommandText = "SELECT EXISTS(SELECT 1 FROM pccafe_reward_history_v2 WHERE area='reward' AND section='deliveryOutbox' AND pending);";
        return command.ExecuteScalar() is bool exists && exists;
    }
}
