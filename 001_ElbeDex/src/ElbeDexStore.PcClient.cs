/*
 * Keeps the store's PostgreSQL data in step with its encryption key and with client PCs, seat
 * layouts and network ping targets. A key change first checks for coupon cancel lock rows, then
 * opens one transaction and takes two global locks. It then loads every encrypted snapshot with
 * the old key, saves the new key and rewrites everything inside that transaction, saving the old
 * key back if the rewrite throws. The remaining methods read seat layouts by decrypting their JSON
 * payloads, upsert and query per-PC heartbeats and ping targets, and write ping history in a
 * transaction. Each public method calls EnsureCreated first and opens its own connection, which is
 * disposed when the method returns.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns whatever LoadOrCreateEncryptionKeyCached yields after EnsureCreated. The loaders
    /// below call this on every call, so they decrypt with the key saved at that moment, and the
    /// moment they run against a key change decides which key they use.
    /// </summary>
    public string GetCurrentEncryptionKey()
    {
        EnsureCreated();
        return LoadOrCreateEncryptionKeyCached();
    }

    public void UpdateEncryptionKey(string newKey)
    {
        EnsureCreated();

        // A null key becomes empty before trimming, so null, "" and "   " all end up empty and are
        // rejected the same way.
        var trimmedKey = (newKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedKey))
        {
            throw new InvalidOperationException("Encryption key cannot be empty.");
        }

        // The check is ordinal on the trimmed value. If the stored key is "abc", an input of " abc
        // " returns here with no locks or writes, while "ABC" counts as a new key and goes through
        // the full rotation.
        var currentKey = GetCurrentEncryptionKey();
        if (string.Equals(currentKey, trimmedKey, StringComparison.Ordinal))
        {
            return;
        }

        // The guard connection is disposed when this block ends, before the rewrite connection is
        // opened, so the two never stay open together.
        using (var guardConnection = OpenConnection())
        {
            // This is a quick check on its own connection, made before the long decrypt-and-load
            // phase starts. If any dranedor coupon cancel lock row exists, the rotation is refused
            // before any data is read.
            var dranedorCancelLock = DranedorScalar(
                guardConnection,
                null,
                """
                SELECT 1
                FROM dranedor_coupon_cancel_locks
                LIMIT 1;
                """);
            // A non-null scalar means the query found at least one lock row; an empty table gives
            // null and the rotation goes on.
            if (dranedorCancelLock is not null)
            {
                throw new InvalidOperationException("보조결제 승인 취소를 확인 중이므로 암호화키를 변경할 수 없습니다.");
            }
        }

        // The rewrite transaction is opened and both locks are taken before any snapshot is loaded.
        // This keeps reward/marketing and time coupon writers (member saves among them) from
        // changing rows between the loads and the commit, where the stale snapshots would replace
        // them.
        using var connection = OpenConnection();
        // This transaction is committed only by the last step of RewriteAllForKeyRotation. If
        // anything throws first, the using declaration disposes it uncommitted.
        using var transaction = connection.BeginTransaction();
        // The reward/marketing lock is taken before the time coupon lock, both on this
        // transaction, and they are held until it ends.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        AcquireTimeCouponGlobalLock(connection, transaction, enforcementMode: false);

        // Every snapshot is loaded and decrypted with the old key before the key is switched.
        var seats = LoadSeatLayouts();
        var members = LoadMembers(includeHistoryFields: true);
        var memberMileageGrants = LoadMemberMileageGrants();
        var ratePlans = LoadRatePlans();
        var timeCoupons = LoadTimeCoupons();
        var timeBillingPolicy = LoadTimeBillingPolicy();
        var clientOperationSettings = LoadClientOperationSettings();
        var counterAnnouncementSettings = LoadCounterAnnouncementSettings();
        var companyInfoSettings = LoadCompanyInfoSettings();
        var paidGameSettings = LoadPaidGameSettings();
        var seatChargeSettings = LoadSeatChargeSettings();
        var kioskPaymentMethodSettings = LoadKioskPaymentMethodSettings();
        var productDisplaySettings = LoadProductDisplaySettings();
        var vanPaymentSettings = LoadVanPaymentSettings();
        var iotIntegrationSettings = LoadIotIntegrationSettings();
        var iotClimateAutomationSettings = LoadIotClimateAutomationSettings();
        var cctvIntegrationSettings = LoadCctvIntegrationSettings();
        var counterBoardLayout = LoadCounterBoardLayout();
        var marketingSettings = LoadMarketingSettings();
        var vanTransactions = LoadVanTransactionHistory();
        var productCatalog = LoadProductCatalog();
        var kioskBoard = LoadKioskBoard();
        var kioskGuestWaitingTickets = LoadKioskGuestWaitingTickets();
        var settlementDetails = LoadSeatSettlementDetails();
        var cashVaultEntries = LoadCashVaultEntries();
        var cashVaultShifts = LoadCashVaultShiftSnapshots();
        var riotLeagueGameData = LoadRiotLeagueGameData("", MaxRetainedRiotLeagueGameDataRows, "");
        var riotValorantGameData = LoadRiotValorantGameData("", MaxRetainedRiotValorantGameDataRows, "");

        // The new key is saved before the rewrite, so any later GetCurrentEncryptionKey call
        // already returns it. If any rewrite step throws, including the repeated cancel-lock
        // check, the catch below saves currentKey back.
        SaveCurrentEncryptionKey(trimmedKey);
        try
        {
            RewriteAllForKeyRotation(
                connection,
                transaction,
                seats,
                members,
                memberMileageGrants,
                ratePlans,
                timeCoupons,
                timeBillingPolicy,
                clientOperationSettings,
                counterAnnouncementSettings,
                companyInfoSettings,
                paidGameSettings,
                seatChargeSettings,
                kioskPaymentMethodSettings,
                productDisplaySettings,
                vanPaymentSettings,
                iotIntegrationSettings,
                iotClimateAutomationSettings,
                cctvIntegrationSettings,
                counterBoardLayout,
                marketingSettings,
                vanTransactions,
                productCatalog,
                kioskBoard,
                kioskGuestWaitingTickets,
                settlementDetails,
                cashVaultEntries,
                cashVaultShifts,
                riotLeagueGameData,
                riotValorantGameData,
                currentKey,
                trimmedKey);
        }
        catch
        {
            // The old key is restored before the exception is rethrown unchanged. The uncommitted
            // transaction is then disposed with the method, so the saved key and the table
            // contents both stay on the old key.
            SaveCurrentEncryptionKey(currentKey);
            throw;
        }
    }

    /// <summary>
    /// Writes every loaded snapshot back encrypted with trimmedKey and finishes with the commit.
    /// Data that is not loaded as a snapshot, such as encrypted meta values, kiosk cash events,
    /// refund requests, parking payloads and listed payload tables, goes to the ForKeyRotation
    /// helpers. Those helpers get both currentKey and trimmedKey instead of a snapshot. Every call
    /// shares the caller's connection and transaction.
    /// </summary>
    private void RewriteAllForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<SeatLayoutSnapshot> seats,
        IReadOnlyList<MemberProfileSnapshot> members,
        IReadOnlyList<MemberMileageGrantSnapshot> memberMileageGrants,
        IReadOnlyList<RatePlanSnapshot> ratePlans,
        IReadOnlyList<TimeCouponSnapshot> timeCoupons,
        TimeBillingPolicySnapshot timeBillingPolicy,
        ClientOperationSettingsSnapshot clientOperationSettings,
        CounterAnnouncementSettingsSnapshot counterAnnouncementSettings,
        CompanyInfoSettingsSnapshot companyInfoSettings,
        PaidGameSettingsSnapshot paidGameSettings,
        SeatChargeSettingsSnapshot seatChargeSettings,
        KioskPaymentMethodSettingsSnapshot kioskPaymentMethodSettings,
        ProductDisplaySettingsSnapshot productDisplaySettings,
        VanPaymentSettingsSnapshot vanPaymentSettings,
        IotIntegrationSettingsSnapshot iotIntegrationSettings,
        IotClimateAutomationSettingsSnapshot iotClimateAutomationSettings,
        CctvIntegrationSettingsSnapshot cctvIntegrationSettings,
        CounterBoardLayoutSnapshot counterBoardLayout,
        MarketingSettingsSnapshot marketingSettings,
        VanPaymentTransactionHistorySnapshot vanTransactions,
        ProductCatalogSnapshot productCatalog,
        KioskBoardSnapshot kioskBoard,
        IReadOnlyList<KioskGuestWaitingTicketSnapshot> kioskGuestWaitingTickets,
        IReadOnlyList<SeatSettlementDetailSnapshot> settlementDetails,
        IReadOnlyList<CashVaultEntrySnapshot> cashVaultEntries,
        IReadOnlyList<CashVaultShiftSnapshot> cashVaultShifts,
        IReadOnlyList<RiotLeagueGameDataSnapshot> riotLeagueGameData,
        IReadOnlyList<RiotValorantGameDataSnapshot> riotValorantGameData,
        string currentKey,
        string trimmedKey)
    {
        // Every write below shares the caller's connection and transaction, which already hold the
        // reward/marketing and time coupon locks, so the rotation commits fully or not at all.

        // The lock check is repeated inside the transaction after the global locks are taken,
        // because a cancel lock could have appeared since the first check. Throwing here leaves
        // the transaction uncommitted; the caller restores the old key and disposes it.
        var dranedorCancelLock = DranedorScalar(
            connection,
            transaction,
            """
            SELECT 1
            FROM dranedor_coupon_cancel_locks
            LIMIT 1;
            """);
        if (dranedorCancelLock is not null)
        {
            throw new InvalidOperationException("보조결제 승인 취소를 확인 중이므로 암호화키를 변경할 수 없습니다.");
        }

        // Among the snapshot rewrites, only seats and time coupons also receive currentKey.
        RewriteSeats(connection, transaction, seats, trimmedKey, currentKey);
        RewriteMembers(connection, transaction, members, trimmedKey, preserveProductMileage: false);
        // The sanitized-version marker for member payloads is written right after the member rows,
        // in the same transaction, so it commits or rolls back with them.
        UpsertMeta(connection, transaction, MemberPayloadSanitizedVersionMetaKey, CurrentMemberPayloadSanitizedVersion);
        RewriteMemberMileageGrants(connection, transaction, memberMileageGrants, trimmedKey);
        RewriteRatePlans(connection, transaction, ratePlans, trimmedKey);

        // forceRewrite is true here, so time coupons are rewritten on this call.
        RewriteTimeCoupons(connection, transaction, timeCoupons, trimmedKey, forceRewrite: true, currentKey);
        RewriteTimeBillingPolicy(connection, transaction, timeBillingPolicy, trimmedKey);
        RewriteClientOperationSettings(connection, transaction, clientOperationSettings, trimmedKey);
        RewriteCounterAnnouncementSettings(connection, transaction, counterAnnouncementSettings, trimmedKey);
        RewriteCompanyInfoSettings(connection, transaction, companyInfoSettings, trimmedKey);
        RewritePaidGameSettings(connection, transaction, paidGameSettings, trimmedKey);
        RewriteSeatChargeSettings(connection, transaction, seatChargeSettings, trimmedKey);
        RewriteKioskPaymentMethodSettings(connection, transaction, kioskPaymentMethodSettings, trimmedKey);
        RewriteProductDisplaySettings(connection, transaction, productDisplaySettings, trimmedKey);
        RewriteVanPaymentSettings(connection, transaction, vanPaymentSettings, trimmedKey);
        RewriteIotIntegrationSettings(connection, transaction, iotIntegrationSettings, trimmedKey);
        RewriteIotClimateAutomationSettings(connection, transaction, iotClimateAutomationSettings, trimmedKey);
        // Each meta key listed from here on is rewritten through
        // RewriteEncryptedMetaValueForKeyRotation with the old and new keys. To add a new
        // encrypted meta value to rotation, add a line like this one.
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, IotAutomationSettingsMetaKey, currentKey, trimmedKey);
        // The writer authorization is placed ahead of the reward marketing meta rewrite and
        // RotateRewardHistoryStorage in this transaction. Keep it before them when reordering.
        AuthorizeRewardHistoryWriter(connection, transaction);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, RewardMarketingMetaKey, currentKey, trimmedKey);
        RotateRewardHistoryStorage(connection, transaction, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, ProductMileageLedgerMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, GameMissionLedgerMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, RewardGrantChatPendingMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, IotAutomationRunStateMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, RfOccupancyAutomationStateMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, IotAutomationSuspensionsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, MarketingRewardPayoutsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, MarketingPrivacyConsentsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, ProductOrderPreparationStatusMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, AppPaymentCancelRequestsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, RemoteControlVncSettingsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, StaffSettingsMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, BankTransferNameAliasesMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, SeatIdentityChecksMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, PendingProductOrderSeatMovesMetaKey, currentKey, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, ParkingIntegrationSettingsMetaKey, currentKey, trimmedKey);
        RewriteParkingAutoRegistrationPayloadsForKeyRotation(connection, transaction, currentKey, trimmedKey);
        RewriteCctvIntegrationSettings(connection, transaction, cctvIntegrationSettings, trimmedKey);
        // The counter board layout is rewritten only when IsConfigured is true. An unconfigured
        // layout leaves any stored rows as they are.
        if (counterBoardLayout.IsConfigured)
        {
            RewriteCounterBoardLayout(connection, transaction, counterBoardLayout, trimmedKey);
        }

        RewriteMarketingSettings(connection, transaction, marketingSettings, trimmedKey);
        RewriteVanTransactionHistory(connection, transaction, vanTransactions, trimmedKey);
        RewriteProductCatalog(connection, transaction, productCatalog, trimmedKey);
        RewriteEncryptedMetaValueForKeyRotation(connection, transaction, ProductOrdersMetaKey, currentKey, trimmedKey);
        RewriteKioskBoard(connection, transaction, kioskBoard, trimmedKey);
        RewriteKioskGuestWaitingTickets(connection, transaction, kioskGuestWaitingTickets, trimmedKey);
        RewriteSeatSettlementDetails(connection, transaction, settlementDetails, trimmedKey);
        RewriteCashVaultEntries(connection, transaction, cashVaultEntries, trimmedKey);
        RewriteCashVaultShiftSnapshots(connection, transaction, cashVaultShifts, trimmedKey);
        RewriteKioskCashEventsForKeyRotation(connection, transaction, currentKey, trimmedKey);
        RewriteRiotLeagueGameData(connection, transaction, riotLeagueGameData, trimmedKey);
        RewriteRiotValorantGameData(connection, transaction, riotValorantGameData, trimmedKey);
        RewriteBankTransferRefundRequestsForKeyRotation(connection, transaction, currentKey, trimmedKey);
        // Rotation runs once for each key of KeyRotationPayloadRowTables, and the dictionary's
        // values are not read here. A table added to that dictionary is included with no change to
        // this method.
        foreach (var tableName in KeyRotationPayloadRowTables.Keys)
        {
            RewriteEncryptedPayloadRowsForKeyRotation(connection, transaction, tableName, currentKey, trimmedKey);
        }
        RewriteDranedorPayloadsForKeyRotation(connection, transaction, currentKey, trimmedKey);
        // Records the change time in UTC with the round-trip "O" format and invariant culture,
        // giving text such as yyyy-MM-ddTHH:mm:ss.fffffffZ no matter what the server's culture is.
        UpsertMeta(
            connection,
            transaction,
            LastEncryptionKeyChangedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        // The commit is the last statement, so an exception from any step above leaves none of the
        // rewrites committed.
        transaction.Commit();
    }

    /// <summary>
    /// Reads every seat layout row ordered by sort_order, then row_key, and decrypts each payload
    /// with the current key. Each result is deserialized and passed through
    /// NormalizeSeatLayoutForSave. A payload that deserializes to null is skipped, so the list can
    /// be shorter than the row count. An empty table gives an empty list.
    /// </summary>
    public IReadOnlyList<SeatLayoutSnapshot> LoadSeatLayouts()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var layouts = new List<SeatLayoutSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT payload
            FROM seat_layouts
            ORDER BY sort_order ASC, row_key ASC;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var layout = JsonSerializer.Deserialize<SeatLayoutSnapshot>(json, SerializerOptions);
            if (layout is not null)
            {
                layouts.Add(NormalizeSeatLayoutForSave(layout));
            }
        }

        return layouts;
    }

    /// <summary>
    /// A null or blank PC number returns null without touching the database. Otherwise the trimmed
    /// value must match row_key exactly, so " 12 " finds row "12".
    /// </summary>
    public SeatLayoutSnapshot? LoadSeatLayout(string pcNumber)
    {
        EnsureCreated();

        var trimmedPc = (pcNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedPc))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT payload
            FROM seat_layouts
            WHERE row_key = @rowKey
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("rowKey", trimmedPc);
        // ExecuteScalar gives null when no row matches, and the as-cast also turns a non-string
        // result into null. Either case, or an all-whitespace payload, returns null below instead
        // of trying to decrypt.
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var layout = JsonSerializer.Deserialize<SeatLayoutSnapshot>(
            EncryptionServices.Decrypt(json, encryptionKey),
            SerializerOptions);
        return layout is null ? null : NormalizeSeatLayoutForSave(layout);
    }

    /// <summary>
    /// Upserts one heartbeat row per trimmed PC number and returns a normalized copy. The PC number
    /// is required and throws when blank. Text fields are trimmed, with null becoming empty. The
    /// system start time is optional.
    /// </summary>
    public ClientSeatHeartbeatSnapshot SaveClientSeatHeartbeat(ClientSeatHeartbeatSnapshot heartbeat)
    {
        EnsureCreated();

        var pcNumber = (heartbeat.PcNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pcNumber))
        {
            throw new InvalidOperationException("PC number is required.");
        }

        // The last heartbeat time goes through ParseTimestampUtc, while the system start time uses
        // the Try form, so an unparseable or missing start becomes null instead of failing the
        // save.
        var lastHeartbeatAtUtc = ParseTimestampUtc(heartbeat.LastHeartbeatAtUtc);
        var systemStartedAtUtc = TryParseTimestampUtc(heartbeat.SystemStartedAtUtc, out var parsedStart)
            ? parsedStart
            : (DateTime?)null;

        // The copy stores both timestamps in the FormatTimestampUtc text form. A missing start
        // becomes an empty string in the returned value only; the database gets NULL.
        var normalized = heartbeat with
        {
            PcNumber = pcNumber,
            RemoteIpAddress = (heartbeat.RemoteIpAddress ?? string.Empty).Trim(),
            MachineName = (heartbeat.MachineName ?? string.Empty).Trim(),
            UserName = (heartbeat.UserName ?? string.Empty).Trim(),
            LastHeartbeatAtUtc = FormatTimestampUtc(lastHeartbeatAtUtc),
            SystemStartedAtUtc = systemStartedAtUtc is null ? string.Empty : FormatTimestampUtc(systemStartedAtUtc.Value)
        };

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // On conflict, COALESCE keeps the stored system_started_at_utc when the new heartbeat
        // carries none. Example: a row with a known start, updated by a heartbeat with an
        // unparseable start, keeps its old start while last_heartbeat_at_utc moves to the new
        // time.
        command.CommandText = """
            INSERT INTO client_heartbeats (pc_number, remote_ip_address, machine_name, user_name, last_heartbeat_at_utc, system_started_at_utc)
            VALUES (@pcNumber, @remoteIpAddress, @machineName, @userName, @lastHeartbeatAtUtc, @systemStartedAtUtc)
            ON CONFLICT (pc_number) DO UPDATE SET
                remote_ip_address = EXCLUDED.remote_ip_address,
                machine_name = EXCLUDED.machine_name,
                user_name = EXCLUDED.user_name,
                last_heartbeat_at_utc = EXCLUDED.last_heartbeat_at_utc,
                system_started_at_utc = COALESCE(EXCLUDED.system_started_at_utc, client_heartbeats.system_started_at_utc);
            """;
        command.Parameters.AddWithValue("pcNumber", normalized.PcNumber);
        command.Parameters.AddWithValue("remoteIpAddress", normalized.RemoteIpAddress);
        command.Parameters.AddWithValue("machineName", normalized.MachineName);
        command.Parameters.AddWithValue("userName", normalized.UserName);
        // The parsed DateTime values are bound as parameters, not the formatted strings held in
        // normalized.
        command.Parameters.AddWithValue("lastHeartbeatAtUtc", lastHeartbeatAtUtc);
        // DBNull.Value is what makes EXCLUDED.system_started_at_utc NULL, so the COALESCE above
        // falls back to the stored value.
        command.Parameters.AddWithValue("systemStartedAtUtc", systemStartedAtUtc.HasValue ? systemStartedAtUtc.Value : DBNull.Value);
        command.ExecuteNonQuery();

        // Because of that COALESCE, the returned snapshot can show an empty SystemStartedAtUtc
        // while the row still holds an earlier start time.
        return normalized;
    }

    /// <summary>
    /// Returns null for a blank PC number or when no row matches. ReadClientSeatHeartbeat reads the
    /// columns in the order this SELECT lists them.
    /// </summary>
    public ClientSeatHeartbeatSnapshot? LoadClientSeatHeartbeat(string pcNumber)
    {
        EnsureCreated();

        var trimmedPc = (pcNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedPc))
        {
            return null;
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT pc_number, remote_ip_address, machine_name, user_name, last_heartbeat_at_utc, system_started_at_utc
            FROM client_heartbeats
            WHERE pc_number = @pcNumber
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("pcNumber", trimmedPc);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadClientSeatHeartbeat(reader) : null;
    }

    /// <summary>
    /// Returns true only when a row was actually deleted. A blank PC number or an unknown one gives
    /// false, and the blank case sends no query.
    /// </summary>
    public bool DeleteClientSeatHeartbeat(string pcNumber)
    {
        EnsureCreated();

        var trimmedPc = (pcNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedPc))
        {
            return false;
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM client_heartbeats
            WHERE pc_number = @pcNumber;
            """;
        command.Parameters.AddWithValue("pcNumber", trimmedPc);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns heartbeats whose last time is at or after the normalized cutoff, inclusive, ordered
    /// by pc_number. No row in range gives an empty list.
    /// </summary>
    public IReadOnlyList<ClientSeatHeartbeatSnapshot> LoadClientSeatHeartbeats(DateTime cutoffUtc)
    {
        EnsureCreated();

        var normalizedCutoffUtc = NormalizeTimestampUtc(cutoffUtc);
        var heartbeats = new List<ClientSeatHeartbeatSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT pc_number, remote_ip_address, machine_name, user_name, last_heartbeat_at_utc, system_started_at_utc
            FROM client_heartbeats
            WHERE last_heartbeat_at_utc >= @cutoffUtc
            ORDER BY pc_number ASC;
            """;
        command.Parameters.AddWithValue("cutoffUtc", normalizedCutoffUtc);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            heartbeats.Add(ReadClientSeatHeartbeat(reader));
        }

        return heartbeats;
    }

    /// <summary>
    /// Upserts a ping target keyed on the normalized host and returns the stored row. A new host
    /// gets registered and last-requested both set to requestedAt, with collected NULL. For an
    /// existing host, an empty normalized widget id keeps the stored one, registered_at_utc is
    /// never changed, and GREATEST keeps the later request time.
    /// </summary>
    public NetworkPingTargetSnapshot RegisterNetworkPingTarget(
        string widgetId,
        string targetHost,
        DateTime? requestedAtUtc = null)
    {
        EnsureCreated();
        var normalizedTarget = NormalizeNetworkPingTargetHost(targetHost);
        var normalizedWidget = InputSecurity.NormalizeIdentifier(widgetId, maxLength: 80);
        // When no request time is given, the current UTC time is used, and either way it is
        // normalized before binding.
        var requestedAt = NormalizeTimestampUtc(
            requestedAtUtc ?? DateTime.UtcNow);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO network_ping_targets (
                target_host,
                widget_id,
                registered_at_utc,
                last_requested_at_utc,
                last_collected_at_utc)
            VALUES (@targetHost, @widgetId, @requestedAtUtc, @requestedAtUtc, NULL)
            ON CONFLICT (target_host) DO UPDATE SET
                widget_id = CASE
                    WHEN EXCLUDED.widget_id = '' THEN network_ping_targets.widget_id
                    ELSE EXCLUDED.widget_id
                END,
                last_requested_at_utc = GREATEST(
                    network_ping_targets.last_requested_at_utc,
                    EXCLUDED.last_requested_at_utc)
            RETURNING target_host, widget_id, registered_at_utc, last_requested_at_utc, last_collected_at_utc;
            """;
        command.Parameters.AddWithValue("targetHost", normalizedTarget);
        command.Parameters.AddWithValue("widgetId", normalizedWidget);
        command.Parameters.AddWithValue("requestedAtUtc", requestedAt);
        using var reader = command.ExecuteReader();
        // RETURNING yields the row on both the insert and the update path, so reaching this throw
        // means the statement returned nothing at all.
        if (!reader.Read())
        {
            throw new InvalidOperationException("Network ping target registration returned no row.");
        }
        return ReadNetworkPingTarget(reader);
    }

    /// <summary>
    /// Returns targets requested at or after activeSinceUtc, newest request first and then by host
    /// name, up to the clamped count.
    /// </summary>
    public IReadOnlyList<NetworkPingTargetSnapshot> LoadNetworkPingTargets(
        DateTime activeSinceUtc,
        int maxCount = 128)
    {
        EnsureCreated();
        var normalizedActiveSince = NormalizeTimestampUtc(activeSinceUtc);
        // maxCount is clamped to at least 1 and at most 1000.
        // For example, 0 becomes 1.
        var normalizedMax = Math.Clamp(
            maxCount,
            1,
            1000);
        var targets = new List<NetworkPingTargetSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT target_host, widget_id, registered_at_utc, last_requested_at_utc, last_collected_at_utc
            FROM network_ping_targets
            WHERE last_requested_at_utc >= @activeSinceUtc
            ORDER BY last_requested_at_utc DESC, target_host ASC
            LIMIT @maxCount;
            """;
        command.Parameters.AddWithValue("activeSinceUtc", normalizedActiveSince);
        command.Parameters.AddWithValue("maxCount", normalizedMax);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            targets.Add(ReadNetworkPingTarget(reader));
        }
        return targets;
    }

    /// <summary>
    /// Normalizes one history entry and throws if it has no target host. A CheckedAtUtc that is
    /// missing or unparseable is replaced with the current UTC time. The entry is then written
    /// through WriteNetworkPingHistoryEntryCore in its own transaction, and the copy that was
    /// stored is returned.
    /// </summary>
    public NetworkPingHistoryEntry SaveNetworkPingHistoryEntry(NetworkPingHistoryEntry entry)
    {
        EnsureCreated();
        var normalized = NormalizeNetworkPingHistoryEntry(entry);
        if (string.IsNullOrWhiteSpace(normalized.TargetHost))
        {
            throw new InvalidOperationException("Network ping target host is required.");
        }

        // Example: CheckedAtUtc "not a time" fails to parse, so checkedAt becomes DateTime.UtcNow
        // and the returned entry carries that time in the FormatTimestampUtc form.
        var checkedAt = TryParseTimestampUtc(normalized.CheckedAtUtc, out var parsedCheckedAt)
            ? parsedCheckedAt
            : DateTime.UtcNow;
        normalized = normalized with
        {
            CheckedAtUtc = FormatTimestampUtc(checkedAt)
        };

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        WriteNetworkPingHistoryEntryCore(connection, transaction, normalized, checkedAt);
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// A null list is treated as empty. Unlike the single save, entries without a host are skipped
    /// instead of throwing. If none remain, an empty array is returned without opening a
    /// connection. Otherwise every entry is written in one transaction, so a failure on any of them
    /// commits none, and the saved entries come back in input order.
    /// </summary>
    public IReadOnlyList<NetworkPingHistoryEntry> SaveNetworkPingHistoryEntries(
        IReadOnlyList<NetworkPingHistoryEntry> entries)
    {
        EnsureCreated();
        var normalizedEntries = new List<(
            NetworkPingHistoryEntry Entry,
            DateTime CheckedAtUtc)>();
        foreach (var original in entries ?? Array.Empty<NetworkPingHistoryEntry>())
        {
            var normalized = NormalizeNetworkPingHistoryEntry(original);
            if (string.IsNullOrWhiteSpace(normalized.TargetHost))
            {
                continue;
            }
            // Each entry gets its own fallback time, so several unparseable entries in one batch
            // can receive slightly different UtcNow values.
            var checkedAt = TryParseTimestampUtc(normalized.CheckedAtUtc,
                out var parsed) ? parsed : DateTime.UtcNow;
            normalizedEntries.Add((normalized with
            {
                CheckedAtUtc = FormatTimestampUtc(checkedAt)
            }, checkedAt));
        }
        if (normalizedEntries.Count == 0)
        {
            return Array.Empty<NetworkPingHistoryEntry>();
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        var savedEntries = new List<NetworkPingHistoryEntry>();
        foreach (var item in normalizedEntries)
        {
            WriteNetworkPingHistoryEntryCore(
                connection,
                transaction,
                item.Entry,
                item.CheckedAtUtc);
            savedEntries.Add(item.Entry);
        }
        transaction.Commit();
        return savedEntries;
    }
}
