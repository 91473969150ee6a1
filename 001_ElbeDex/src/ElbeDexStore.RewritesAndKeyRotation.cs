/*
 * Persists time coupons, settings snapshots and card-terminal transaction history to PostgreSQL,
 * and re-encrypts stored data when the encryption key changes. Almost every write serializes a
 * snapshot with SerializerOptions, encrypts the JSON with the caller's key, and stores the
 * ciphertext, either in its own table or in the meta table through UpsertMeta. Coupon saves first
 * check the requested set against the stored rows, then upsert each coupon; every upsert refuses
 * coupons under a cancel lock and refuses owner changes. Key rotation walks payload tables page by
 * page and meta values one key at a time, all inside the caller's transaction. History rows are
 * backfilled once, tracked by a version marker in meta.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Rejects a coupon save built from a stale view of storage. Each requested id must be
    /// non-blank and unique, compared case-insensitively. No stored coupon with the same id may
    /// have a newer MutationVersion than the request, though an equal version passes. Every stored
    /// coupon belonging to an owner in the request must itself be in the request. For example, if
    /// the request holds coupon A for owner X while storage holds A and B for X, B's absence makes
    /// the save throw.
    /// </summary>
    private static void EnsureTimeCouponRewriteSnapshotIsCurrent(
        IReadOnlyDictionary<string, TimeCouponStorageRow> existingRows,
        IReadOnlyList<TimeCouponSnapshot> requestedCoupons)
    {
        // Existing rows are re-keyed by RowKey, ignoring case. When two rows differ only in case,
        // the later one wins.
        Dictionary<string, TimeCouponStorageRow> existingById = existingRows.Values
            .GroupBy(row => row.RowKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> requestedIds = new(StringComparer.OrdinalIgnoreCase);
        // Owner keys are compared ordinally, so any case folding has to happen inside
        // CreateFinalSettlementOwnerLockKey.
        HashSet<string> requestedOwnerKeys = new(StringComparer.Ordinal);
        foreach (TimeCouponSnapshot requested in requestedCoupons)
        {
            if (string.IsNullOrWhiteSpace(requested.CouponId) || !requestedIds.Add(requested.CouponId))
            {
                throw new InvalidOperationException($"Duplicate or empty time coupon id: {requested.CouponId}");
            }

            requestedOwnerKeys.Add(CreateFinalSettlementOwnerLockKey(requested.OwnerType, requested.OwnerId));
            if (existingById.TryGetValue(requested.CouponId, out TimeCouponStorageRow? currentStorage))
            {
                EnsureTimeCouponOwnerIsImmutable(currentStorage.Coupon, requested);
                if (requested.MutationVersion < currentStorage.Coupon.MutationVersion)
                {
                    throw new TimeCouponConcurrencyException(
                        "Time coupon changed while the save was being prepared: " + requested.CouponId);
                }
            }
        }

        // Second pass over storage. Only owners named in the request are checked, so coupons of
        // other owners may be missing from the request without error.
        foreach (TimeCouponStorageRow existing in existingRows.Values)
        {
            string ownerKey = CreateFinalSettlementOwnerLockKey(
                existing.Coupon.OwnerType,
                existing.Coupon.OwnerId);
            if (requestedOwnerKeys.Contains(ownerKey)
                && !requestedIds.Contains(existing.RowKey))
            {
                throw new TimeCouponConcurrencyException(
                    "Owner time coupons changed while the save was being prepared. Please retry.");
            }
        }
    }

    /// <summary>
    /// Upserts a single coupon for an ordinary save, assigning its position and using the current
    /// UTC time. Unless allowCounterRefundRestore is set, the stored coupon is loaded through
    /// LoadTimeCouponForUpdate first and passed with the new snapshot to
    /// EnsureCounterRefundCouponProtection, which can stop the write.
    /// </summary>
    private static void UpsertTimeCoupon(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TimeCouponSnapshot coupon,
        string key,
        bool allowCounterRefundRestore = false)
    {
        if (!allowCounterRefundRestore)
        {
            EnsureCounterRefundCouponProtection(
                LoadTimeCouponForUpdate(connection, transaction, key, coupon.CouponId),
                coupon);
        }
        int sortOrder;
        using (NpgsqlCommand sortCommand = connection.CreateCommand())
        {
            sortCommand.Transaction = transaction;
            sortCommand.Parameters.AddWithValue("rowKey", coupon.CouponId);
            // Keeps the existing sort_order of a row that is already stored. A new row gets one
            // past the table's current maximum, or 0 in an empty table; for example, stored orders
            // 0 to 4 give the new coupon 5.
            sortCommand.CommandText = """
SELECT COALESCE(
    (SELECT sort_order FROM time_coupons WHERE row_key = @rowKey),
    (SELECT COALESCE(MAX(sort_order) + 1, 0) FROM time_coupons));
""";
            sortOrder = Convert.ToInt32(sortCommand.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
        }

        string payload = JsonSerializer.Serialize(coupon, SerializerOptions);
        string ownerType = NormalizeTimeCouponLookupOwnerType(coupon.OwnerType);
        string ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, coupon.OwnerId);
        // An unparseable PurchasedAtLocal text becomes null rather than failing the save, so the
        // lookup column is left empty while the payload keeps the original text.
        DateTime? purchasedAtLocal = TryParseTimeCouponPurchasedAtLocal(
            coupon.PurchasedAtLocal,
            out DateTime purchasedAt)
            ? purchasedAt
            : null;
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        ExecuteTimeCouponUpsert(
            command,
            coupon.CouponId,
            sortOrder,
            ownerType,
            ownerId,
            purchasedAtLocal,
            HasTimeCouponPaymentCancelStamp(coupon),
            EncryptionServices.Encrypt(payload, key),
            DateTime.UtcNow);
    }

    /// <summary>
    /// Overload for callers that already know the sort order and timestamp. It skips both the
    /// counter-refund protection check and the sort-order query, but it still goes through the
    /// cancel-lock and owner checks in ExecuteTimeCouponUpsert.
    /// </summary>
    private static void UpsertTimeCoupon(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TimeCouponSnapshot coupon,
        string key,
        int sortOrder,
        DateTime updatedAtUtc)
    {
        string payload = JsonSerializer.Serialize(coupon, SerializerOptions);
        string ownerType = NormalizeTimeCouponLookupOwnerType(coupon.OwnerType);
        string ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, coupon.OwnerId);
        DateTime? purchasedAtLocal = TryParseTimeCouponPurchasedAtLocal(
            coupon.PurchasedAtLocal,
            out DateTime purchasedAt)
            ? purchasedAt
            : null;
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        ExecuteTimeCouponUpsert(
            command,
            coupon.CouponId,
            sortOrder,
            ownerType,
            ownerId,
            purchasedAtLocal,
            HasTimeCouponPaymentCancelStamp(coupon),
            EncryptionServices.Encrypt(payload, key),
            updatedAtUtc);
    }

    /// <summary>
    /// Shared write step for both coupon upserts. It fills the caller's command, which must have
    /// been created from a connection, with the upsert SQL and parameters, then runs it. The plain
    /// columns duplicate normalized owner, purchase time and cancel-stamp values taken from the
    /// snapshot, alongside the encrypted payload.
    /// </summary>
    private static void ExecuteTimeCouponUpsert(
        NpgsqlCommand command,
        string rowKey,
        int sortOrder,
        string ownerType,
        string ownerId,
        DateTime? purchasedAtLocal,
        bool hasPaymentCancelStamp,
        string encryptedPayload,
        DateTime updatedAtUtc)
    {
        // Any row in dranedor_coupon_cancel_locks for this coupon id blocks the write with a
        // concurrency exception, before anything is inserted or updated.
        using (NpgsqlCommand ownerLockCommand = command.Connection!.CreateCommand())
        {
            ownerLockCommand.Transaction = command.Transaction;
            ownerLockCommand.CommandText = "SELECT 1 FROM dranedor_coupon_cancel_locks WHERE coupon_id = @id;";
            ownerLockCommand.Parameters.AddWithValue("id", rowKey);
            if (ownerLockCommand.ExecuteScalar() != null)
            {
                throw new TimeCouponConcurrencyException("보조결제 승인 취소를 확인 중인 이용권은 변경할 수 없습니다.");
            }
        }

        // The WHERE on DO UPDATE only allows overwriting a row whose owner type and id match the
        // incoming values. When the owner differs, no row is affected.
        command.CommandText = """
INSERT INTO time_coupons (row_key, sort_order, owner_type, owner_id, purchased_at_local, has_payment_cancel_stamp, payload, updated_at_utc)
VALUES (@rowKey, @sortOrder, @ownerType, @ownerId, @purchasedAtLocal, @hasPaymentCancelStamp, @payload, @updatedAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    sort_order = EXCLUDED.sort_order,
    owner_type = EXCLUDED.owner_type,
    owner_id = EXCLUDED.owner_id,
    purchased_at_local = EXCLUDED.purchased_at_local,
    has_payment_cancel_stamp = EXCLUDED.has_payment_cancel_stamp,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc
WHERE time_coupons.owner_type = EXCLUDED.owner_type
  AND time_coupons.owner_id = EXCLUDED.owner_id;
""";
        command.Parameters.AddWithValue("rowKey", rowKey);
        command.Parameters.AddWithValue("sortOrder", sortOrder);
        command.Parameters.AddWithValue("ownerType", ownerType);
        command.Parameters.AddWithValue("ownerId", ownerId);
        // The parameter is typed as timestamp explicitly so that a null purchase time still binds
        // with a known type.
        var purchasedAtParameter = command.Parameters.Add(
            "purchasedAtLocal",
            NpgsqlTypes.NpgsqlDbType.Timestamp);
        purchasedAtParameter.Value = purchasedAtLocal is null
            ? DBNull.Value
            : purchasedAtLocal.Value;
        command.Parameters.AddWithValue("hasPaymentCancelStamp", hasPaymentCancelStamp);
        command.Parameters.AddWithValue("payload", encryptedPayload);
        command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
        // An insert or a permitted update each report one affected row. Zero means the owner guard
        // rejected the update, so the save fails instead of silently keeping the old owner.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Time coupon owner cannot be changed: " + rowKey);
        }
    }

    /// <summary>
    /// Stores the billing policy as encrypted JSON in meta. Unlike the settings rewrites below, the
    /// policy is serialized without a normalization step.
    /// </summary>
    private static void RewriteTimeBillingPolicy(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TimeBillingPolicySnapshot policy,
        string key)
    {
        string payload = JsonSerializer.Serialize(policy, SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            TimeBillingPolicyMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    /// <summary>
    /// A null snapshot becomes an unconfigured layout with empty strings. Oversized overlay JSON
    /// throws rather than being truncated. The layout counts as configured if either the snapshot
    /// or isConfiguredFallback says so.
    /// </summary>
    private static CounterBoardLayoutSnapshot NormalizeCounterBoardLayout(
        CounterBoardLayoutSnapshot? snapshot,
        bool isConfiguredFallback)
    {
        if (snapshot is null)
        {
            return new(false, string.Empty, string.Empty);
        }

        string json = snapshot.LayoutOverlayJson ?? string.Empty;
        if (json.Length > MaxCounterBoardLayoutJsonLength)
        {
            throw new InvalidOperationException("카운터 보드 레이아웃 설정이 허용 크기를 초과했습니다.");
        }

        // NormalizeSeatPlainText is called with a limit of 80 on the update timestamp text.
        string updatedAtUtc = NormalizeSeatPlainText(snapshot.UpdatedAtUtc, 80, false);
        return new(
            snapshot.IsConfigured || isConfiguredFallback,
            json,
            updatedAtUtc);
    }

    /// <summary>
    /// Passes true as the fallback, so every layout written here is stored as configured, whatever
    /// the snapshot's flag says.
    /// </summary>
    private static void RewriteCounterBoardLayout(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CounterBoardLayoutSnapshot snapshot,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            NormalizeCounterBoardLayout(snapshot, true),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            CounterBoardLayoutMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    /// <summary>
    /// Each settings rewrite follows the same pattern: normalize through its defaults class,
    /// serialize, encrypt with the given key, and upsert under the setting's own meta key inside
    /// the caller's transaction.
    /// </summary>
    private static void RewriteClientOperationSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ClientOperationSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            ClientOperationSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            ClientOperationSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteCounterAnnouncementSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CounterAnnouncementSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            CounterAnnouncementSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            CounterAnnouncementSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteCompanyInfoSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CompanyInfoSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            CompanyInfoSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            CompanyInfoSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewritePaidGameSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PaidGameSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            PaidGameSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            PaidGameSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteSeatChargeSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SeatChargeSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            SeatChargeSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            SeatChargeSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteKioskPaymentMethodSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        KioskPaymentMethodSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            KioskPaymentMethodSettingsDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            KioskPaymentMethodSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteProductDisplaySettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ProductDisplaySettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            NormalizeProductDisplaySettings(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            ProductDisplaySettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteVanPaymentSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        VanPaymentSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            VanPaymentDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            VanPaymentSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    /// <summary>
    /// Reads the VAN settings back after a save and throws if they differ from what was meant to be
    /// written. This runs outside any transaction passed in here, so it sees only data that is
    /// already visible to a new read.
    /// </summary>
    private void VerifyVanPaymentSettingsSaved(VanPaymentSettingsSnapshot expectedSettings)
    {
        VanPaymentSettingsSnapshot expected = VanPaymentDefaults.Normalize(expectedSettings);
        VanPaymentSettingsSnapshot actual = LoadVanPaymentSettings();
        if (!HaveSameVanPaymentSettings(expected, actual))
        {
            throw new InvalidOperationException(
                "VAN payment settings were written, but read-back verification failed.");
        }
    }

    /// <summary>
    /// Compares by normalizing both sides and serializing them with the same options, then checking
    /// the JSON ordinally. Differences that normalization removes do not count, while differences
    /// in property order or formatting do.
    /// </summary>
    private static bool HaveSameVanPaymentSettings(
        VanPaymentSettingsSnapshot left,
        VanPaymentSettingsSnapshot right)
    {
        string leftJson = JsonSerializer.Serialize(
            VanPaymentDefaults.Normalize(left),
            SerializerOptions);
        string rightJson = JsonSerializer.Serialize(
            VanPaymentDefaults.Normalize(right),
            SerializerOptions);
        return string.Equals(leftJson, rightJson, StringComparison.Ordinal);
    }

    private static void RewriteIotIntegrationSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IotIntegrationSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            IotIntegrationDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            IotIntegrationSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    private static void RewriteIotClimateAutomationSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IotClimateAutomationSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            IotClimateAutomationDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            IotClimateAutomationSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    /// <summary>
    /// Re-encrypts every payload row of one table from previousKey to newKey. The table must be
    /// listed in KeyRotationPayloadRowTables, which also supplies the key column, and only names
    /// found there are placed into the SQL text. Rows are paged by key, ascending, and locked with
    /// FOR UPDATE. A row readable with the old key is rewritten, a row readable only with the new
    /// key is skipped as already rotated, and a row readable with neither is counted. For example,
    /// with rows a (old key), b (new key) and c (neither), only a is rewritten and the unreadable
    /// count ends at 1.
    /// </summary>
    private static void RewriteEncryptedPayloadRowsForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string tableName,
        string previousKey,
        string newKey)
    {
        if (!KeyRotationPayloadRowTables.TryGetValue(tableName, out string? keyColumnName))
        {
            throw new InvalidOperationException("Unsupported key rotation table.");
        }

        int unreadableRows = 0;
        // Paging starts from the empty string and moves to the last key read on each page,
        // unreadable rows included. Each page therefore begins strictly after the previous one,
        // and unreadable rows are never re-read in a loop.
        string lastRowKey = string.Empty;
        while (true)
        {
            var pageRows = new List<(string RowKey, string Payload)>();
            using (NpgsqlCommand selectCommand = connection.CreateCommand())
            {
                selectCommand.Transaction = transaction;
                selectCommand.CommandText =
                    $"SELECT {keyColumnName}, payload FROM {tableName} WHERE {keyColumnName} > @lastRowKey "
                    + $"ORDER BY {keyColumnName} LIMIT @pageSize FOR UPDATE;";
                selectCommand.Parameters.AddWithValue("lastRowKey", lastRowKey);
                selectCommand.Parameters.AddWithValue("pageSize", KeyRotationRowPageSize);
                using var reader = selectCommand.ExecuteReader();
                while (reader.Read())
                {
                    string rowKey = reader.GetString(0);
                    lastRowKey = rowKey;
                    string encryptedValue = reader.GetString(1);
                    string? decryptedValue = TryDecryptPayload(encryptedValue, previousKey);
                    if (decryptedValue is null)
                    {
                        if (TryDecryptPayload(encryptedValue, newKey) is null)
                        {
                            unreadableRows++;
                        }
                        continue;
                    }
                    pageRows.Add((rowKey, decryptedValue));
                }
            }

            // A page with nothing to rewrite does not by itself mean the end. A full page of
            // already-rotated or unreadable rows would otherwise stop rotation early. The loop
            // ends only when a page yields nothing and no key beyond lastRowKey remains; an empty
            // table ends on the first pass.
            if (pageRows.Count == 0
                && !HasMoreKeyRotationRows(
                    connection,
                    transaction,
                    tableName,
                    keyColumnName,
                    lastRowKey))
            {
                break;
            }

            // Updates run only after the reader has been disposed, because Npgsql does not allow a
            // second command on a connection while a reader is still open.
            foreach ((string rowKey, string decryptedValue) in pageRows)
            {
                using NpgsqlCommand updateCommand = connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = $"UPDATE {tableName} SET payload = @payload WHERE {keyColumnName} = @rowKey;";
                updateCommand.Parameters.AddWithValue("rowKey", rowKey);
                updateCommand.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(decryptedValue, newKey));
                updateCommand.ExecuteNonQuery();
            }
        }

        // Unreadable rows are always logged. Only tables listed in KeyRotationLedgerTables abort
        // the rotation with an exception; other tables keep those rows unchanged.
        if (unreadableRows > 0)
        {
            AppendEncryptionDiagnosticLine(
                "key-rotation-unreadable table="
                + tableName
                + " rows="
                + unreadableRows.ToString(CultureInfo.InvariantCulture));
            if (KeyRotationLedgerTables.Contains(tableName))
            {
                throw new InvalidOperationException(
                    $"Key rotation aborted: {unreadableRows.ToString(CultureInfo.InvariantCulture)} unreadable rows remain in {tableName}.");
            }
        }
    }

    /// <summary>
    /// Reports whether any row lies beyond lastRowKey. The table name is checked against the same
    /// map before it is placed into the SQL.
    /// </summary>
    private static bool HasMoreKeyRotationRows(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string tableName,
        string keyColumnName,
        string lastRowKey)
    {
        if (!KeyRotationPayloadRowTables.ContainsKey(tableName))
        {
            throw new InvalidOperationException("Unsupported key rotation table.");
        }

        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT 1 FROM {tableName} WHERE {keyColumnName} > @lastRowKey LIMIT 1;";
        command.Parameters.AddWithValue("lastRowKey", lastRowKey);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Any decryption failure, whatever the exception type, turns into null. Callers use null as
    /// "this key cannot read it."
    /// </summary>
    private static string? TryDecryptPayload(string encryptedPayload, string key)
    {
        try { return EncryptionServices.Decrypt(encryptedPayload, key); }
        catch { return null; }
    }

    private static void AppendEncryptionDiagnosticLine(string line)
    {
        try
        {
            string path = Path.Combine(StoragePaths.LogsDirectory, "datastore-encryption.log");
            // The line carries a local-time stamp with milliseconds. 16L * 1024 * 1024 passes a
            // 16,777,216-byte cap to BoundedLogFile.
            BoundedLogFile.AppendLine(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}", null, 16L * 1024 * 1024, 3);
        }
        catch
        {
            // Diagnostics must not change the security outcome of key rotation.
        }
    }

    /// <summary>
    /// Re-encrypts one meta value from previousKey to newKey. A missing or blank value is left
    /// alone, and a value the new key already reads is left alone. A value neither key reads is
    /// re-encrypted only if it parses as JSON, meaning stored plaintext; anything else is logged
    /// and kept unchanged, without failing the rotation.
    /// </summary>
    private static void RewriteEncryptedMetaValueForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string metaKey,
        string previousKey,
        string newKey)
    {
        using (NpgsqlCommand lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            // Takes a transaction-scoped advisory lock on the hashed meta key, held until the
            // caller's transaction ends. Other sessions that take the same lock wait, including
            // when the meta row does not exist yet and FOR UPDATE has nothing to lock.
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", metaKey);
            lockCommand.ExecuteNonQuery();
        }

        string? existingValue;
        using (NpgsqlCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            command.Parameters.AddWithValue("key", metaKey);
            existingValue = command.ExecuteScalar() as string;
        }

        if (string.IsNullOrWhiteSpace(existingValue))
        {
            return;
        }

        string decodedValue;
        try
        {
            decodedValue = EncryptionServices.Decrypt(existingValue, previousKey);
        }
        catch
        {
            try
            {
                EncryptionServices.Decrypt(existingValue, newKey);
                return;
            }
            catch
            {
                if (!IsJsonDocumentText(existingValue))
                {
                    AppendEncryptionDiagnosticLine("key-rotation-unreadable meta=" + metaKey);
                    return;
                }
                // The unencrypted JSON text itself becomes the value to encrypt with the new key.
                decodedValue = existingValue;
            }
        }

        UpsertMeta(
            connection,
            transaction,
            metaKey,
            EncryptionServices.Encrypt(decodedValue, newKey));
    }

    /// <summary>
    /// True for any text that parses as a JSON document. A bare scalar such as a number counts as
    /// well as an object or array.
    /// </summary>
    private static bool IsJsonDocumentText(string value)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void RewriteCctvIntegrationSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CctvIntegrationSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(
            CctvIntegrationDefaults.Normalize(settings),
            SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            CctvIntegrationSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
    }

    /// <summary>
    /// Besides writing the encrypted settings, passes the raw, un-normalized settings to
    /// RewriteGameMissionRetention in the same transaction.
    /// </summary>
    private static void RewriteMarketingSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        MarketingSettingsSnapshot settings,
        string key)
    {
        string payload = JsonSerializer.Serialize(MarketingSettingsDefaults.Normalize(settings), SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            MarketingSettingsMetaKey,
            EncryptionServices.Encrypt(payload, key));
        RewriteGameMissionRetention(connection, transaction, settings);
    }

    /// <summary>
    /// Writes the normalized history twice in one transaction: once as a single encrypted meta
    /// value, and once as one upserted row per transaction. It then stamps the backfill marker, so
    /// BackfillVanTransactionRows will not replay this history later.
    /// </summary>
    private static void RewriteVanTransactionHistory(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        VanPaymentTransactionHistorySnapshot history,
        string key)
    {
        VanPaymentTransactionHistorySnapshot normalizedHistory = VanPaymentDefaults.NormalizeHistory(history);
        string payload = JsonSerializer.Serialize(normalizedHistory, SerializerOptions);
        UpsertMeta(
            connection,
            transaction,
            VanTransactionsMetaKey,
            EncryptionServices.Encrypt(payload, key));

        foreach (VanPaymentTransactionSnapshot currentTransaction in normalizedHistory.Transactions)
        {
            UpsertVanTransactionRow(connection, transaction, currentTransaction, key);
        }

        UpsertMeta(connection, transaction, VanTransactionRowsBackfilledMetaKey, CurrentVanTransactionRowsBackfillVersion);
    }

    /// <summary>
    /// Reads the history meta value without a transaction. It returns null when the value is
    /// missing or blank. It tries to decrypt with the key first; on any failure it parses the
    /// stored text as plaintext JSON, and that fallback can itself throw.
    /// </summary>
    private static VanPaymentTransactionHistorySnapshot? ReadVanTransactionHistorySnapshotFromMeta(
        NpgsqlConnection connection,
        string key)
    {
        using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", VanTransactionsMetaKey);
        string? payload = command.ExecuteScalar() as string;
        if (payload is null || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<VanPaymentTransactionHistorySnapshot>(EncryptionServices.Decrypt(payload, key), SerializerOptions);
        }
        catch
        {
            return JsonSerializer.Deserialize<VanPaymentTransactionHistorySnapshot>(payload, SerializerOptions);
        }
    }

    /// <summary>
    /// One-time migration from the meta history into per-transaction rows. It is skipped while the
    /// marker matches CurrentVanTransactionRowsBackfillVersion. The rows and the marker are written
    /// in one transaction, so a failure part-way leaves no marker, and the backfill runs again next
    /// time.
    /// </summary>
    private static void BackfillVanTransactionRows(NpgsqlConnection connection, string key)
    {
        if (AreVanTransactionRowsBackfilled(connection))
        {
            return;
        }

        VanPaymentTransactionHistorySnapshot history = VanPaymentDefaults.NormalizeHistory(
            ReadVanTransactionHistorySnapshotFromMeta(connection, key));
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        // Rows are upserted by transaction id, so repeating a partly applied backfill overwrites
        // rather than duplicates.
        foreach (VanPaymentTransactionSnapshot currentTransaction in history.Transactions)
        {
            UpsertVanTransactionRow(connection, transaction, currentTransaction, key);
        }

        UpsertMeta(connection, transaction, VanTransactionRowsBackfilledMetaKey, CurrentVanTransactionRowsBackfillVersion);
        transaction.Commit();
    }

    private static bool AreVanTransactionRowsBackfilled(NpgsqlConnection connection)
    {
        return IsMetaValue(connection, VanTransactionRowsBackfilledMetaKey, CurrentVanTransactionRowsBackfillVersion);
    }

    /// <summary>
    /// Upserts one normalized transaction, keyed by transaction_id. Order id, action and completion
    /// time go into plain columns, while the full snapshot is stored encrypted. A repeated id
    /// replaces every column, and updated_at_utc is always set to the current UTC time.
    /// </summary>
    private static void UpsertVanTransactionRow(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        VanPaymentTransactionSnapshot transactionSnapshot,
        string key)
    {
        VanPaymentTransactionSnapshot normalizedTransaction = VanPaymentDefaults.NormalizeTransaction(transactionSnapshot);
        string payload = JsonSerializer.Serialize(normalizedTransaction, SerializerOptions);
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO van_payment_transaction_rows (
    transaction_id,
    order_id,
    action,
    completed_at_utc,
    payload,
    updated_at_utc)
VALUES (
    @transactionId,
    @orderId,
    @action,
    @completedAtUtc,
    @payload,
    @updatedAtUtc)
ON CONFLICT (transaction_id) DO UPDATE SET
    order_id = EXCLUDED.order_id,
    action = EXCLUDED.action,
    completed_at_utc = EXCLUDED.completed_at_utc,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc;
""";
        command.Parameters.AddWithValue("transactionId", normalizedTransaction.TransactionId);
        command.Parameters.AddWithValue("orderId", normalizedTransaction.OrderId);
        command.Parameters.AddWithValue("action", normalizedTransaction.Action);
        // The completion time text is converted through ParseTimestampUtc before it is bound to
        // completed_at_utc.
        command.Parameters.AddWithValue("completedAtUtc", ParseTimestampUtc(normalizedTransaction.CompletedAtUtc));
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        command.ExecuteNonQuery();
    }
}
