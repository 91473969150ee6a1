/*
 * Loads and saves settings and state snapshots that each live as one row of the meta table, found
 * by a per-kind meta key. The settings and state loaders open a connection, read meta_value,
 * decrypt it with the current encryption key and deserialize the JSON. If that throws, they
 * re-parse the stored text as plain JSON. A missing or blank row yields defaults. Writers
 * normalize a snapshot, serialize and encrypt it, then upsert it inside a transaction. The Update
 * methods and the IoT automation settings save take a transaction-scoped advisory lock and a FOR
 * UPDATE row lock, so concurrent read-modify-write calls on the same key run one after another.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Stores the VNC settings and a last-saved timestamp under a separate meta key in one
    /// transaction, so both upserts commit together or neither does.
    /// </summary>
    public void SaveRemoteControlVncSettings(RemoteControlVncSettingsSnapshot settings)
    {
        // Every public method in this file calls EnsureCreated before it opens a connection.
        EnsureCreated();
        // The key is read before the connection opens, so a failure here leaves no transaction to
        // roll back.
        var key = GetCurrentEncryptionKey();
        var normalizedSettings = RemoteControlVncSettingsDefaults.Normalize(settings);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteRemoteControlVncSettings(connection, transaction, normalizedSettings, key);
        // Uses the round-trip "O" format with the invariant culture, so the stored UTC timestamp
        // parses back exactly in any locale.
        UpsertMeta(connection, transaction, LastRemoteControlVncSettingsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // If Commit is not reached, disposing the transaction rolls back both upserts.
        transaction.Commit();
    }

    /// <summary>
    /// Writes the encrypted JSON but does not commit; the caller owns the transaction. It
    /// normalizes again, so any caller gets the normalized form stored, even though the public
    /// saver already normalized once.
    /// </summary>
    private static void RewriteRemoteControlVncSettings(NpgsqlConnection connection, NpgsqlTransaction transaction, RemoteControlVncSettingsSnapshot settings, string key)
    {
        var normalizedSettings = RemoteControlVncSettingsDefaults.Normalize(settings);
        var json = JsonSerializer.Serialize(normalizedSettings, SerializerOptions);
        // The value is stored encrypted; the loaders expect to decrypt it with the key current at
        // read time.
        UpsertMeta(connection, transaction, RemoteControlVncSettingsMetaKey, EncryptionServices.Encrypt(json, key));
    }

    /// <summary>
    /// Returns defaults when nothing is stored. Otherwise it prefers the encrypted form and falls
    /// back to plain JSON.
    /// </summary>
    public ProductDisplaySettingsSnapshot LoadProductDisplaySettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ProductDisplaySettingsMetaKey);

        // `as string` turns both an absent row (null) and a SQL NULL (DBNull) into null.
        var storedValue = command.ExecuteScalar() as string;
        // Blank or missing values return defaults without attempting decryption.
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return ProductDisplayDefaults.CreateDefaultSettings();
        }

        try
        {
            // Deserialize returns null for a JSON literal null, so defaults are substituted before
            // normalizing.
            var settings = JsonSerializer.Deserialize<ProductDisplaySettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return NormalizeProductDisplaySettings(settings ?? ProductDisplayDefaults.CreateDefaultSettings());
        }
        catch
        {
            var settings = JsonSerializer.Deserialize<ProductDisplaySettingsSnapshot>(storedValue, SerializerOptions);
            return NormalizeProductDisplaySettings(settings ?? ProductDisplayDefaults.CreateDefaultSettings());
        }
    }

    /// <summary>
    /// Same read pattern as the product display loader. Here the deserialized result, possibly
    /// null, goes straight to VanPaymentDefaults.Normalize with no default substituted first.
    /// </summary>
    public VanPaymentSettingsSnapshot LoadVanPaymentSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", VanPaymentSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return VanPaymentDefaults.CreateDefaultSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<VanPaymentSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return VanPaymentDefaults.Normalize(settings);
        }
        catch
        {
            var settings = JsonSerializer.Deserialize<VanPaymentSettingsSnapshot>(storedValue, SerializerOptions);
            return VanPaymentDefaults.Normalize(settings);
        }
    }

    /// <summary>
    /// Same read pattern, with IotIntegrationDefaults for both the empty case and normalization.
    /// </summary>
    public IotIntegrationSettingsSnapshot LoadIotIntegrationSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", IotIntegrationSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return IotIntegrationDefaults.CreateDefaultSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<IotIntegrationSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return IotIntegrationDefaults.Normalize(settings);
        }
        catch
        {
            var settings = JsonSerializer.Deserialize<IotIntegrationSettingsSnapshot>(storedValue, SerializerOptions);
            return IotIntegrationDefaults.Normalize(settings);
        }
    }

    /// <summary>
    /// Unlike most loaders here, this one never throws on a bad stored value. Text that neither
    /// decrypts nor parses as JSON yields default CCTV settings.
    /// </summary>
    public CctvIntegrationSettingsSnapshot LoadCctvIntegrationSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", CctvIntegrationSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return CctvIntegrationDefaults.CreateDefaultSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<CctvIntegrationSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return CctvIntegrationDefaults.Normalize(settings);
        }
        catch
        {
            // The inner try catches a failed plain-JSON parse, so corrupt data degrades to
            // defaults instead of propagating.
            try
            {
                var settings = JsonSerializer.Deserialize<CctvIntegrationSettingsSnapshot>(storedValue, SerializerOptions);
                return CctvIntegrationDefaults.Normalize(settings);
            }
            catch
            {
                return CctvIntegrationDefaults.CreateDefaultSettings();
            }
        }
    }

    /// <summary>
    /// Climate automation settings have their own meta key. When that row is empty, they are taken
    /// from the ClimateAutomation part of the IoT integration settings.
    /// </summary>
    public IotClimateAutomationSettingsSnapshot LoadIotClimateAutomationSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", IotClimateAutomationSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            // LoadIotIntegrationSettings opens its own connection while this method's connection
            // is still open.
            return IotClimateAutomationDefaults.Normalize(LoadIotIntegrationSettings().ClimateAutomation);
        }

        try
        {
            var settings = JsonSerializer.Deserialize<IotClimateAutomationSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return IotClimateAutomationDefaults.Normalize(settings);
        }
        catch
        {
            var settings = JsonSerializer.Deserialize<IotClimateAutomationSettingsSnapshot>(storedValue, SerializerOptions);
            return IotClimateAutomationDefaults.Normalize(settings);
        }
    }

    /// <summary>
    /// Passing null to NormalizeSettings is how this class obtains baseline automation settings
    /// when nothing is stored.
    /// </summary>
    public IotAutomationSettingsSnapshot LoadIotAutomationSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", IotAutomationSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return IotAutomationDefaults.NormalizeSettings(null);
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<IotAutomationSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return IotAutomationDefaults.NormalizeSettings(snapshot);
        }
        catch
        {
            var snapshot = JsonSerializer.Deserialize<IotAutomationSettingsSnapshot>(storedValue, SerializerOptions);
            return IotAutomationDefaults.NormalizeSettings(snapshot);
        }
    }

    /// <summary>
    /// Saves with optimistic concurrency. A caller that passes the revision it last read gets a
    /// concurrency exception if someone else saved in between. Each successful save increments
    /// Revision by one and returns the stored snapshot.
    /// </summary>
    public IotAutomationSettingsSnapshot SaveIotAutomationSettings(
        IotAutomationSettingsSnapshot settings,
        int? expectedRevision = null)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // pg_advisory_xact_lock on hashtext of the meta key is held until commit or rollback. It
        // serializes writers even before the row exists, when FOR UPDATE would lock nothing.
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", IotAutomationSettingsMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        // The key is fetched after the lock is held, so it is the one used for both the read and
        // the write below.
        var key = GetCurrentEncryptionKey();
        // Stays 0 when no row exists or the value is blank, so the first save produces revision 1.
        var currentRevision = 0;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // FOR UPDATE also locks the existing row against writers that skip the advisory lock.
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            command.Parameters.AddWithValue("key", IotAutomationSettingsMetaKey);
            if (command.ExecuteScalar() is string storedValue && !string.IsNullOrWhiteSpace(storedValue))
            {
                try
                {
                    // The revision is taken after normalization, so it matches what
                    // LoadIotAutomationSettings would report.
                    currentRevision = IotAutomationDefaults.NormalizeSettings(
                        JsonSerializer.Deserialize<IotAutomationSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions)).Revision;
                }
                catch
                {
                    currentRevision = IotAutomationDefaults.NormalizeSettings(
                        JsonSerializer.Deserialize<IotAutomationSettingsSnapshot>(storedValue, SerializerOptions)).Revision;
                }
            }
        }

        // A null expectedRevision skips the check and the last writer wins. Example: a caller read
        // revision 4 and another save made it 5; the caller then passes 4, 4 != 5, and the
        // exception carries both numbers.
        if (expectedRevision is not null && expectedRevision.Value != currentRevision)
        {
            throw new IotClimateAutomationConcurrencyException(expectedRevision.Value, currentRevision);
        }

        // Any Revision or UpdatedAtUtc in the incoming settings is replaced. `checked` makes the
        // increment throw OverflowException at int.MaxValue instead of wrapping to a negative
        // revision.
        var normalized = IotAutomationDefaults.NormalizeSettings(settings) with
        {
            Revision = checked(currentRevision + 1),
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        var encrypted = EncryptionServices.Encrypt(JsonSerializer.Serialize(normalized, SerializerOptions), key);
        UpsertMeta(connection, transaction, IotAutomationSettingsMetaKey, encrypted);
        transaction.Commit();
        // Returns the stored form, so the caller can pass its Revision as expectedRevision on the
        // next save.
        return normalized;
    }

    /// <summary>
    /// Reads the run state with the usual encrypted-then-plain fallback. A blank row gives
    /// NormalizeRunState(null).
    /// </summary>
    public IotAutomationRunStateSnapshot LoadIotAutomationRunState()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", IotAutomationRunStateMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return IotAutomationDefaults.NormalizeRunState(null);
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<IotAutomationRunStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return IotAutomationDefaults.NormalizeRunState(snapshot);
        }
        catch
        {
            var snapshot = JsonSerializer.Deserialize<IotAutomationRunStateSnapshot>(storedValue, SerializerOptions);
            return IotAutomationDefaults.NormalizeRunState(snapshot);
        }
    }

    /// <summary>
    /// Read-modify-write of the run state. The mutate callback runs while the advisory and row
    /// locks are held, so other updaters of this key wait until it returns and the transaction
    /// commits.
    /// </summary>
    public IotAutomationRunStateSnapshot UpdateIotAutomationRunState(
        Func<IotAutomationRunStateSnapshot, IotAutomationRunStateSnapshot> mutate)
    {
        // Checked before any database work, so a null callback opens no connection.
        ArgumentNullException.ThrowIfNull(mutate);
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", IotAutomationRunStateMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        var key = GetCurrentEncryptionKey();
        // Starts from the normalized empty state, so mutate gets a usable snapshot when no row
        // exists yet.
        var current = IotAutomationDefaults.NormalizeRunState(null);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            command.Parameters.AddWithValue("key", IotAutomationRunStateMetaKey);
            if (command.ExecuteScalar() is string storedValue && !string.IsNullOrWhiteSpace(storedValue))
            {
                try
                {
                    current = IotAutomationDefaults.NormalizeRunState(
                        JsonSerializer.Deserialize<IotAutomationRunStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions));
                }
                catch
                {
                    // Plain-JSON fallback. A failure here throws out of the method and rolls back
                    // the transaction.
                    current = IotAutomationDefaults.NormalizeRunState(
                        JsonSerializer.Deserialize<IotAutomationRunStateSnapshot>(storedValue, SerializerOptions));
                }
            }
        }

        // Whatever mutate returns is normalized and time-stamped, then written, even when it
        // returns the same instance it received.
        var updated = IotAutomationDefaults.NormalizeRunState(mutate(current)) with
        {
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        var encrypted = EncryptionServices.Encrypt(JsonSerializer.Serialize(updated, SerializerOptions), key);
        UpsertMeta(connection, transaction, IotAutomationRunStateMetaKey, encrypted);
        transaction.Commit();
        return updated;
    }

    /// <summary>
    /// Like the CCTV loader, this never throws on unreadable data. A value that neither decrypts
    /// nor parses yields NormalizeState(null).
    /// </summary>
    public RfOccupancyAutomationStateSnapshot LoadRfOccupancyAutomationState()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", RfOccupancyAutomationStateMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return RfOccupancyAutomationDefaults.NormalizeState(null);
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<RfOccupancyAutomationStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return RfOccupancyAutomationDefaults.NormalizeState(snapshot);
        }
        catch
        {
            try
            {
                var snapshot = JsonSerializer.Deserialize<RfOccupancyAutomationStateSnapshot>(storedValue, SerializerOptions);
                return RfOccupancyAutomationDefaults.NormalizeState(snapshot);
            }
            catch
            {
                return RfOccupancyAutomationDefaults.NormalizeState(null);
            }
        }
    }

    /// <summary>
    /// Locked read-modify-write like the run-state update. It tolerates a corrupt stored value and
    /// skips the write when the callback returns its input unchanged by reference.
    /// </summary>
    public RfOccupancyAutomationStateSnapshot UpdateRfOccupancyAutomationState(
        Func<RfOccupancyAutomationStateSnapshot, RfOccupancyAutomationStateSnapshot> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", RfOccupancyAutomationStateMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        var key = GetCurrentEncryptionKey();
        var current = RfOccupancyAutomationDefaults.NormalizeState(null);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            command.Parameters.AddWithValue("key", RfOccupancyAutomationStateMetaKey);
            if (command.ExecuteScalar() is string storedValue && !string.IsNullOrWhiteSpace(storedValue))
            {
                try
                {
                    current = RfOccupancyAutomationDefaults.NormalizeState(
                        JsonSerializer.Deserialize<RfOccupancyAutomationStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions));
                }
                catch
                {
                    // A value that neither decrypts nor parses is treated as empty state, so the
                    // mutation proceeds and its result overwrites the corrupt row.
                    try
                    {
                        current = RfOccupancyAutomationDefaults.NormalizeState(
                            JsonSerializer.Deserialize<RfOccupancyAutomationStateSnapshot>(storedValue, SerializerOptions));
                    }
                    catch
                    {
                        current = RfOccupancyAutomationDefaults.NormalizeState(null);
                    }
                }
            }
        }

        // The mutation runs under the locks taken above, against the normalized current state.
        var updated = mutate(current);
        // ReferenceEquals means a returned copy with equal contents still counts as a change and
        // is written. Only the identical instance skips the write.
        if (ReferenceEquals(updated, current))
        {
            // Commit ends the transaction and releases both locks. Nothing is written and
            // UpdatedAtUtc keeps its old value.
            transaction.Commit();
            return current;
        }

        // Normalization happens only on the write path. The unchanged path returns the
        // already-normalized current instance.
        updated = RfOccupancyAutomationDefaults.NormalizeState(updated) with
        {
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        var encrypted = EncryptionServices.Encrypt(JsonSerializer.Serialize(updated, SerializerOptions), key);
        UpsertMeta(connection, transaction, RfOccupancyAutomationStateMetaKey, encrypted);
        transaction.Commit();
        return updated;
    }

    /// <summary>
    /// Loads the suspension state with the encrypted-then-plain fallback. A blank row yields
    /// NormalizeSuspensionState(null).
    /// </summary>
    public IotAutomationSuspensionStateSnapshot LoadIotAutomationSuspensions()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", IotAutomationSuspensionsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return IotAutomationDefaults.NormalizeSuspensionState(null);
        }

        try
        {
            var state = JsonSerializer.Deserialize<IotAutomationSuspensionStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return IotAutomationDefaults.NormalizeSuspensionState(state);
        }
        catch
        {
            var state = JsonSerializer.Deserialize<IotAutomationSuspensionStateSnapshot>(storedValue, SerializerOptions);
            return IotAutomationDefaults.NormalizeSuspensionState(state);
        }
    }

    /// <summary>
    /// Locked read-modify-write of the suspension state. Like the run-state update, it writes and
    /// re-stamps UpdatedAtUtc whatever mutate returns.
    /// </summary>
    public IotAutomationSuspensionStateSnapshot UpdateIotAutomationSuspensions(
        Func<IotAutomationSuspensionStateSnapshot, IotAutomationSuspensionStateSnapshot> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", IotAutomationSuspensionsMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        var key = GetCurrentEncryptionKey();
        // The starting state when the row is missing or blank.
        var current = IotAutomationDefaults.NormalizeSuspensionState(null);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            command.Parameters.AddWithValue("key", IotAutomationSuspensionsMetaKey);
            if (command.ExecuteScalar() is string storedValue && !string.IsNullOrWhiteSpace(storedValue))
            {
                try
                {
                    current = IotAutomationDefaults.NormalizeSuspensionState(
                        JsonSerializer.Deserialize<IotAutomationSuspensionStateSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions));
                }
                catch
                {
                    // If the plain-JSON fallback also fails, the exception aborts the update and
                    // nothing is written.
                    current = IotAutomationDefaults.NormalizeSuspensionState(
                        JsonSerializer.Deserialize<IotAutomationSuspensionStateSnapshot>(storedValue, SerializerOptions));
                }
            }
        }

        var updated = IotAutomationDefaults.NormalizeSuspensionState(mutate(current)) with
        {
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        var encrypted = EncryptionServices.Encrypt(JsonSerializer.Serialize(updated, SerializerOptions), key);
        UpsertMeta(connection, transaction, IotAutomationSuspensionsMetaKey, encrypted);
        transaction.Commit();
        return updated;
    }

    /// <summary>
    /// Same pattern as the other loaders: MarketingSettingsDefaults supplies defaults for an empty
    /// row and normalizes parsed values.
    /// </summary>
    public MarketingSettingsSnapshot LoadMarketingSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", MarketingSettingsMetaKey);

        var storedValue = command.ExecuteScalar() as string;
        if (storedValue is null || string.IsNullOrWhiteSpace(storedValue))
        {
            return MarketingSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<MarketingSettingsSnapshot>(EncryptionServices.Decrypt(storedValue, key), SerializerOptions);
            return MarketingSettingsDefaults.Normalize(settings);
        }
        catch
        {
            var settings = JsonSerializer.Deserialize<MarketingSettingsSnapshot>(storedValue, SerializerOptions);
            return MarketingSettingsDefaults.Normalize(settings);
        }
    }

    /// <summary>
    /// Builds payout history from stored payout rows rather than from a meta value. The read runs
    /// outside any transaction and with a null customerCardNumber, then is normalized.
    /// </summary>
    public MarketingRewardPayoutHistorySnapshot LoadMarketingRewardPayoutHistory()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        // The encryption key is read here, after the connection is already open.
        var legacyHistory = new MarketingRewardPayoutHistorySnapshot(
            ReadRewardPayoutRows(connection, transaction: null, GetCurrentEncryptionKey(), customerCardNumber: null));
        return MarketingSettingsDefaults.NormalizePayoutHistory(legacyHistory);
    }

    /// <summary>
    /// Reads the consent source without a transaction and returns only its Normalized view.
    /// </summary>
    public MarketingPrivacyConsentHistorySnapshot LoadMarketingPrivacyConsentHistory()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        return ReadMarketingPrivacyConsentSource(connection, null, key).Normalized;
    }

    /// <summary>
    /// Picks the transaction-row table once AreVanTransactionRowsBackfilled reports true. Otherwise
    /// it reads the snapshot kept in meta.
    /// </summary>
    public VanPaymentTransactionHistorySnapshot LoadVanTransactionHistory()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        if (AreVanTransactionRowsBackfilled(connection))
        {
            // Queries with empty filter arrays, two null arguments, 0 and newestFirst, and returns
            // that result without further normalization.
            return QueryVanTransactionRows(connection, key, Array.Empty<string>(), Array.Empty<string>(), null, null, 0, newestFirst: true);
        }

        // The meta-based history goes through VanPaymentDefaults.NormalizeHistory before it is
        // returned.
        return VanPaymentDefaults.NormalizeHistory(ReadVanTransactionHistorySnapshotFromMeta(connection, key));
    }
}
