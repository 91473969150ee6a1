/*
 * Handles two bank-transfer flows against PostgreSQL: settling the extra money when a transfer
 * deposit exceeds the amount due, and keeping a shared, encrypted list of depositor-name aliases.
 * It also reads the lounge message list. An excess settlement runs inside the caller's connection
 * and transaction. It writes a per-order marker row in the meta table and then either records a
 * cash payout in the cash vault or credits the overpaid member's mileage balance, with an
 * operation log entry in both cases. The order-derived id from BankTransferExcessLogId is the
 * shared thread: the marker key, the cash vault entry id and the log id all use it, so a second
 * settlement of the same order is detected and refused. Alias changes are serialized with a
 * transaction-scoped advisory lock, so the meta row is read and rewritten as one unit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Used both as the meta row key for the encrypted alias list and, through hashtext, as the
    /// advisory lock key in ChangeBankTransferNameAliases, so readers and writers of the list
    /// contend on the same lock.
    /// </summary>
    private const string BankTransferNameAliasesMetaKey = "bankTransfer.nameAliases";
    private const string ClientLoungeMessagesKey = "client.lounge.messages.v1";
    /// <summary>
    /// The Last...SavedKey constants name meta rows. Those written here (LastMembersSavedKey,
    /// LastTimeCouponsSavedKey) receive the write time as a round-trip "O" formatted UTC timestamp
    /// after a successful change.
    /// </summary>
    private const string LastMembersSavedKey = "members.lastSavedAtUtc";
    private const string MemberPayloadSanitizedVersionMetaKey = "members.payloadSanitizedVersion";
    private const string CurrentMemberPayloadSanitizedVersion = "2026-06-member-history-v1";
    private const int MaxMemberRowsDeletedBySingleMemberDelete = 5;
    private const string LastMemberMileageGrantsSavedKey = "memberMileageGrants.lastSavedAtUtc";
    private const string LastSeatLayoutsSavedKey = "seats.lastSavedAtUtc";
    private const string LastRatePlansSavedKey = "ratePlans.lastSavedAtUtc";
    private const string LastTimeCouponsSavedKey = "timeCoupons.lastSavedAtUtc";
    private const string TimeCouponLookupColumnsBackfilledMetaKey = "timeCoupons.lookupColumnsBackfilled";
    private const string CurrentTimeCouponLookupColumnsBackfillVersion = "2026-07-owner-purchased-at-v2";
    private const string LastTimeBillingPolicySavedKey = "timeBillingPolicy.lastSavedAtUtc";
    private const string LastClientOperationSettingsSavedKey = "clientOperationSettings.lastSavedAtUtc";
    private const string LastCounterAnnouncementSettingsSavedKey = "counterAnnouncementSettings.lastSavedAtUtc";
    private const string LastCompanyInfoSettingsSavedKey = "companyInfoSettings.lastSavedAtUtc";
    private const string LastPaidGameSettingsSavedKey = "paidGameSettings.lastSavedAtUtc";
    private const string LastSeatChargeSettingsSavedKey = "seatChargeSettings.lastSavedAtUtc";
    private const string LastKioskPaymentMethodSettingsSavedKey = "kioskPaymentMethodSettings.lastSavedAtUtc";
    private const string LastRemoteControlVncSettingsSavedKey = "remoteControlVncSettings.lastSavedAtUtc";
    private const string LastProductDisplaySettingsSavedKey = "productDisplaySettings.lastSavedAtUtc";
    private const string LastVanPaymentSettingsSavedKey = "vanPaymentSettings.lastSavedAtUtc";
    private const string LastIotIntegrationSettingsSavedKey = "iotIntegration.settings.lastSavedAtUtc";
    private const string LastCctvIntegrationSettingsSavedKey = "cctvIntegration.settings.lastSavedAtUtc";
    private const string LastMarketingSettingsSavedKey = "marketingSettings.lastSavedAtUtc";
    private const string LastMarketingRewardPayoutsSavedKey = "marketingRewardPayouts.lastSavedAtUtc";
    private const string LastMarketingPrivacyConsentsSavedKey = "marketingPrivacyConsents.lastSavedAtUtc";
    private const string LastRiotLeagueGameDataSavedKey = "riotLeagueGameData.lastSavedAtUtc";
    private const string LastRiotValorantGameDataSavedKey = "riotValorantGameData.lastSavedAtUtc";
    private const string LastPubgGameDataSavedKey = "pubgGameData.lastSavedAtUtc";
    private const string RiotLeagueGameDataVisibilityBackfillMetaKey = "riotLeagueGameData.visibilityColumnsBackfilled";
    private const string RiotValorantGameDataVisibilityBackfillMetaKey = "riotValorantGameData.visibilityColumnsBackfilled";
    private const string RiotValorantGameDataSessionIdBackfillMetaKey = "riotValorantGameData.sessionIdBackfilled";
    private const string CurrentRiotValorantGameDataSessionIdBackfillVersion = "2026-09-22-session-id-v1";
    private const string PubgGameDataVisibilityBackfillMetaKey = "pubgGameData.visibilityColumnsBackfilled";
    private const string CurrentRiotGameDataVisibilityBackfillVersion = "2026-06-24-user-name-v3";
    private const string LastVanTransactionsSavedKey = "vanTransactions.lastSavedAtUtc";
    private const string VanTransactionRowsBackfilledMetaKey = "vanTransactions.rowsBackfilled";
    private const string CurrentVanTransactionRowsBackfillVersion = "2026-07-van-transaction-rows-v1";
    private const string LastAppPaymentCancelRequestsSavedKey = "appPaymentCancelRequests.lastSavedAtUtc";
    private const string LastProductCatalogSavedKey = "productCatalog.lastSavedAtUtc";
    private const string LastKioskBoardSavedKey = "kioskBoard.lastSavedAtUtc";
    private const int DefaultOperationLogPageSize = 100;
    private const int MaxOperationLogPageSize = 200;
    private const int MaxOperationLogRangeDays = 30;
    private const int OperationLogRetentionDays = 90;
    private const int MaxRetainedOperationLogRows = 200000;
    private const int RiotLeagueGameDataRetentionDays = 90;
    private const int RiotLeagueReplayMetadataRetentionDays = 30;
    private const int RiotValorantGameDataRetentionDays = 90;
    private const int PubgGameDataRetentionDays = 90;
    private const int RiotGameDataParticipantPendingVisibilityDays = 3;
    private const int MarketingParticipantStaleSyncCleanupHours = 6;
    private const int RiotGameDataDuplicateOverlapToleranceMinutes = 10;
    private const int MaxRetainedRiotLeagueGameDataRows = 200000;
    private const int MaxRetainedRiotValorantGameDataRows = 200000;
    private const int MaxRetainedPubgGameDataRows = 200000;
    private const int MaxRiotLeagueLocalGameDataJsonLength = 131072;
    private const int MaxRiotLeagueMatchDataJsonLength = 393216;
    private const int MaxPubgLocalGameDataJsonLength = 262144;
    private const int MaxPubgMatchDataJsonLength = 1048576;
    private const int MaxSeatShortTextLength = 160;
    private const int MaxSeatRuntimeTextLength = 2048;
    private const int MaxSeatUsageInfoTextLength = 4096;
    private const int MaxSeatPaidGameHistoryLength = 8192;
    private const int MaxSeatRunningProcessesLength = 8192;
    private const int MaxCounterBoardLayoutJsonLength = 4 * 1024 * 1024;
    private const int MaxStoredMemberVerificationHistoryLength = 1024;
    private const int DefaultSeatSettlementPageSize = 100;
    private const int MaxSeatSettlementPageSize = 200;
    private const int MaxSeatSettlementRangeDays = 30;
    private const int DefaultCashVaultEntryPageSize = 100;
    private const int MaxCashVaultEntryPageSize = 200;
    private const int MaxCashVaultEntryRangeDays = 30;
    private const long CashVaultLedgerAdvisoryLockKey = 7421548800435129L;
    private const long KioskCashLedgerAdvisoryLockKey = 7421548800435130L;
    private const string CashVaultAuthoritativeRecoveryMetaKey = "cashVaultEntries.authoritativeRecovery";
    private const string CashVaultAuthoritativeRecoveryCheckpointMetaKey = "cashVaultEntries.authoritativeRecoveryAtUtc";
    private const string CashVaultAuthoritativeTrackingStartedMetaKey = "cashVaultEntries.authoritativeTrackingStartedAtUtc";
    private const string CurrentCashVaultAuthoritativeRecoveryVersion = "2026-07-authoritative-cash-v1";
    private const string LastProductOrdersSavedKey = "productOrders.lastSavedAtUtc";
    private const string ProductOrderRowsBackfilledMetaKey = "productOrders.rowsBackfilled";
    private const string CurrentProductOrderRowsBackfillVersion = "2026-07-product-order-rows-v5";
    private const string LastCashVaultEntriesSavedKey = "cashVaultEntries.lastSavedAtUtc";
    private const string LastEncryptionKeyChangedKey = "security.lastKeyChangedAtUtc";
    private const string TimeBillingPolicyMetaKey = "timeBilling.policy";
    private const string ClientOperationSettingsMetaKey = "clientOperation.settings";
    private const string CounterAnnouncementSettingsMetaKey = "counterAnnouncement.settings";
    private const string CompanyInfoSettingsMetaKey = "companyInfo.settings";
    private const string PaidGameSettingsMetaKey = "paidGame.settings";
    private const string SeatChargeSettingsMetaKey = "seatCharge.settings";
    private const string KioskPaymentMethodSettingsMetaKey = "kioskPaymentMethod.settings";
    private const string RemoteControlVncSettingsMetaKey = "remoteControlVnc.settings";
    private const string ProductDisplaySettingsMetaKey = "productDisplay.settings";
    private const string VanPaymentSettingsMetaKey = "vanPayment.settings";
    private const string MarketingSettingsMetaKey = "marketing.settings";
    private const string MarketingRewardPayoutsMetaKey = "marketing.rewardPayouts";
    private const string MarketingPrivacyConsentsMetaKey = "marketing.privacyConsents";
    private const string VanTransactionsMetaKey = "vanPayment.transactions";
    private const string AppPaymentCancelRequestsMetaKey = "appPayment.cancelRequests";
    private const string ProductCatalogMetaKey = "productCatalog.snapshot";
    private const string ProductOrdersMetaKey = "productOrders.snapshot";
    private const string ProductOrderPreparationStatusMetaKey = "productOrders.preparationStatus";
    private const string KioskBoardMetaKey = "kioskBoard.snapshot";
    private const string KioskGuestWaitingTicketsMetaKey = "kioskGuestWaiting.tickets";
    private const string IotIntegrationSettingsMetaKey = "iotIntegration.settings";
    private const string IotClimateAutomationSettingsMetaKey = "iotClimateAutomation.settings";
    private const string IotAutomationSettingsMetaKey = "iotAutomation.settings";
    private const string IotAutomationRunStateMetaKey = "iotAutomation.runState";
    private const string RfOccupancyAutomationStateMetaKey = "rfOccupancyAutomation.state";
    private const string IotAutomationSuspensionsMetaKey = "iotAutomation.suspensions";
    private const string CctvIntegrationSettingsMetaKey = "cctvIntegration.settings";
    private const string CounterBoardLayoutMetaKey = "counterBoard.layout";
    private readonly PostgreSqlConnectionProfile _profile;
    private volatile bool _isCreatedEnsured;
    private string? _cachedEncryptionKey;
    private DateTime _cachedEncryptionKeyWriteUtc;
    private Exception? _lastConnectionFailure;
    private readonly string _backupProfilePath;
    private const int MaxFirstMemberDirectoryPageExcludedIds = 1000;
    private const int MaxIndividualTimeCouponOwnerLocks = 256;
    private const int TimeCouponGlobalLockClass = 7421;
    private const int TimeCouponGlobalLockId = 5488;
    private const int KeyRotationRowPageSize = 500;
    private int _gameDetailRetentionNextGame;
    private const int GameDetailSummaryVersion = 2;
    private const string GameMissionLedgerMetaKey = "marketing.game-missions.ledger.v1";
    private const string GameMissionRetentionMetaKey = "marketing.game-missions.retention.v1";
    private const int MaxMemberIdentityCheckSessionKeyLength = 200;

    internal const int MaxExactMemberNameResults = 10;
    internal const int MinimumExactMemberNameLength = 2;
    private const int MemberPayloadAliasWrittenEntryLimit = 4096;
    private const string ProductTimePaymentMethodForStorage = "시간결제";
    private Dictionary<string, MemberSummarySnapshotRow>? _memberSummarySnapshotRows;
    private string? _memberSummarySnapshotKey;
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script again against an existing database
    /// leaves tables and indexes as they are. The UNIQUE constraint on session_key allows at most
    /// one registration row per session key, and the (state, next_attempt_at_utc) index orders
    /// registrations by state first and then by next attempt time.
    /// </summary>
    private const string ParkingAutoRegistrationSchemaSql =
        "CREATE TABLE IF NOT EXISTS parking_auto_registrations (\r\n" +
        "    registration_id TEXT PRIMARY KEY,\r\n" +
        "    session_key TEXT NOT NULL UNIQUE,\r\n" +
        "    order_id TEXT NOT NULL,\r\n" +
        "    member_id TEXT NOT NULL,\r\n" +
        "    state TEXT NOT NULL,\r\n" +
        "    next_attempt_at_utc TIMESTAMPTZ NULL,\r\n" +
        "    payload TEXT NOT NULL,\r\n" +
        "    created_at_utc TIMESTAMPTZ NOT NULL,\r\n" +
        "    updated_at_utc TIMESTAMPTZ NOT NULL\r\n" +
        ");\r\n" +
        "\r\n" +
        "CREATE INDEX IF NOT EXISTS idx_parking_auto_registrations_state_next\r\n" +
        "ON parking_auto_registrations (state, next_attempt_at_utc);\r\n" +
        "\r\n" +
        "CREATE INDEX IF NOT EXISTS idx_parking_auto_registrations_created\r\n" +
        "ON parking_auto_registrations (created_at_utc DESC);\r\n" +
        "\r\n" +
        "CREATE TABLE IF NOT EXISTS parking_auto_registration_tickets (\r\n" +
        "    ticket_id TEXT PRIMARY KEY,\r\n" +
        "    registration_id TEXT NOT NULL,\r\n" +
        "    send_state TEXT NOT NULL,\r\n" +
        "    payload TEXT NOT NULL,\r\n" +
        "    created_at_utc TIMESTAMPTZ NOT NULL,\r\n" +
        "    updated_at_utc TIMESTAMPTZ NOT NULL\r\n" +
        ");\r\n" +
        "\r\n" +
        "CREATE INDEX IF NOT EXISTS idx_parking_auto_registration_tickets_registration\r\n" +
        "ON parking_auto_registration_tickets (registration_id, created_at_utc);";
    private bool _parkingAutoRegistrationSchemaReady;
    private const string ParkingIntegrationSettingsMetaKey = "parking.integration.settings";
    private const string ProductMileageLedgerMetaKey = "productMileage.ledger.v1";
    private const int ProductOrderSeatRelabelBatchRows = 500;
    private const int MaxSettledProductOrderLookupSettlements = 200;
    private const string PendingProductOrderSeatMovesMetaKey = "product-order.pending-seat-moves";
    private const int MaxPendingProductOrderSeatMoveRows = 200;
    public const int MaxProductOrderUsageEndMarkRows = 200;
    private const string RewardGrantChatPendingMetaKey = "marketing.game-missions.grant-chat.pending.v1";
    private const string RewardHistoryMarker = "PcCafeRewardHistoryRowsV2";
    private const long RewardHistorySortStep = 1024L;
    private const string RewardMarketingMetaKey = "rewardMarketing.state.v1";
    private bool _rewardMileageWatchTimeCouponChanges;
    private long _rewardMileagePolicyEvaluations;
    private long _rewardMileagePolicyMemberRowsRead;
    private long _rewardMileagePolicyGrantRowsRead;
    private string? _rewardObservationVerifiedDigest;
    private const string SeatIdentityChecksMetaKey = "seat.identity.checks";
    private const string StaffMealsLedgerKey = "staff.meals.allowance.v1";
    private const string StaffSettingsMetaKey = "staff.settings";
    private bool _dranedorSchemaReady;
    private const int DranedorStaffPasswordIterations = 120000;
    private const string TimeCouponPaymentCancelStampsBackfilledMetaKey = "timeCoupons.paymentCancelStampBackfilled";
    private const string CurrentTimeCouponPaymentCancelStampsBackfillVersion = "2026-11-payment-cancel-stamp-v1";
    private string? _timeCouponOwnerSnapshotKey;
    private const string WirelessGroupedPaymentMetaPrefix = "wireless-grouped-payment:";

    /// <summary>
    /// Builds a deterministic id for an order's excess deposit: the order id is upper-cased
    /// (invariant culture), hashed with SHA-256 over its UTF-8 bytes, and the 64-character hex
    /// digest is cut to its first 48 characters and lower-cased. For example, "ab-1" and "AB-1"
    /// produce the same id, a "btexcess" prefix followed by 48 hex characters, 56 characters in
    /// all. A null orderId throws at ToUpperInvariant.
    /// </summary>
    private static string BankTransferExcessLogId(string orderId)
    {
        ReadOnlySpan<byte> utf8 = System.Text.Encoding.UTF8.GetBytes(orderId.ToUpperInvariant());
        string normalized = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(utf8))[..48].ToLowerInvariant();
        return "btexcess" + normalized;
    }

    /// <summary>
    /// Opens its own connection with no transaction, so the value may change right after it is
    /// read. It returns 0 when no excess has been settled for the order.
    /// </summary>
    public int LoadBankTransferExcessSettledAmount(string orderId)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        return ReadBankTransferExcessSettledAmount(connection, null, BankTransferExcessLogId(orderId));
    }

    /// <summary>
    /// The marker value is a plain decimal count of won. A missing row or a NULL value yields 0.
    /// Any stored text that is not a positive integer throws, so a damaged marker stops both this
    /// read and any further settlement attempt. It is never taken as "not settled".
    /// </summary>
    private static int ReadBankTransferExcessSettledAmount(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string logId)
    {
        using var command = new NpgsqlCommand(
            "SELECT meta_value FROM meta WHERE meta_key=@key;",
            connection,
            transaction);
        command.Parameters.AddWithValue("key", "bankTransfer.excessSettled." + logId);
        var encrypted = command.ExecuteScalar() as string;
        if (encrypted is null) return 0;
        // NumberStyles.None rejects signs, whitespace and group separators, so "3000" parses but
        // "3,000", " 3000" and "-5" fail. A parsed value of 0 also fails, through the settled <= 0
        // check.
        if (!int.TryParse(encrypted, NumberStyles.None, CultureInfo.InvariantCulture, out var settled) || settled <= 0)
            throw new InvalidDataException("초과 입금 처리 기록을 확인하지 못했습니다.");
        return settled;
    }

    /// <summary>
    /// Settles the excess of an approved bank-transfer order inside the caller's transaction. It
    /// returns the updated member when the excess is credited as mileage, and null when it is paid
    /// out in cash. Every refusal is thrown as MemberMileageTransactionConflictException, so
    /// callers handle a stale order, an unknown disposition and a repeated settlement the same way.
    /// </summary>
    private static MemberProfileSnapshot? ApplyBankTransferExcessPayment(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        ProductOrderRecordSnapshot? previous,
        ProductOrderRecordSnapshot approved,
        long depositedAmount,
        string disposition,
        System.DateTime nowUtc)
    {
        var memberId = BankTransferExcessPaymentPolicy.ResolveMemberId(approved);
        var dueAmount = ProductOrderDefaults.GetBankTransferDueAmount(approved);
        var excessAmount = BankTransferExcessPaymentPolicy.ExcessAmount(dueAmount, depositedAmount);
        // The order must be moving from an unpaid state to a paid one. The previous copy must be a
        // non-prepaid, not yet processed bank-transfer order in "ordered" or "selling" status. The
        // approved copy must be prepaid, stamped as processed and carry a deposit key. The due
        // amount must be positive and unchanged, and the orderer and resolved member must be the
        // same on both copies. The excess must be between 1 and int.MaxValue, which keeps the
        // (int) casts below in range.
        if (previous is null ||
            previous.IsPrepaid ||
            !string.IsNullOrWhiteSpace(previous.BankTransferProcessedAtUtc) ||
            previous.Status is not ("ordered" or "selling") ||
            !BankTransferExcessPaymentPolicy.IsBankTransferOrder(previous) ||
            !approved.IsPrepaid ||
            string.IsNullOrWhiteSpace(approved.BankTransferProcessedAtUtc) ||
            string.IsNullOrWhiteSpace(approved.BankTransferDepositKey) ||
            dueAmount <= 0 ||
            dueAmount != ProductOrderDefaults.GetBankTransferDueAmount(previous) ||
            !BankTransferExcessPaymentPolicy.IsValid(disposition) ||
            !string.Equals(approved.OrderedByMemberId, previous.OrderedByMemberId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(memberId, BankTransferExcessPaymentPolicy.ResolveMemberId(previous), StringComparison.OrdinalIgnoreCase) ||
            excessAmount <= 0 || excessAmount > int.MaxValue)
        {
            throw new MemberMileageTransactionConflictException("초과 입금을 승인할 주문 또는 처리 방법이 변경되었습니다. 다시 조회해 주세요.");
        }

        var excessId = BankTransferExcessLogId(approved.OrderId);
        // The check and the marker write run in the same transaction. A second approval of the
        // same order finds the positive marker and is refused, and if the transaction rolls back,
        // the marker disappears together with the payout it guarded.
        if (ReadBankTransferExcessSettledAmount(connection, transaction, excessId) > 0)
            throw new MemberMileageTransactionConflictException("이 주문의 초과 입금은 이미 처리되었습니다.");

        // The marker stores the excess itself: for example, a due amount of 47,000 and a deposit
        // of 50,000, giving an excess of 3,000, store "3000".
        UpsertMeta(connection, transaction, "bankTransfer.excessSettled." + excessId, excessAmount.ToString(CultureInfo.InvariantCulture));

        // The comparison is exact and case-sensitive. Any other disposition that passed IsValid,
        // including one that differs from "cash" only in letter case, takes the mileage path
        // below.
        if (disposition == "cash")
        {
            var cashDetails = $"주문 {approved.OrderId} / 입금 {depositedAmount:N0}원 / 이체 요청 {dueAmount:N0}원 / 초과분 현금 지급 {excessAmount:N0}원";
            var nowText = nowUtc.ToString("O", CultureInfo.InvariantCulture);
            // The vault entry reuses excessId as its id and links back to the order through
            // RelatedEntityKind and RelatedEntityId. Its second field is built from the
            // lower-cased order id, matching the case-insensitive id derivation.
            var cashInserted = InsertAuthoritativeCashVaultEntries(
                connection,
                transaction,
                key,
                new[]
                {
                    new CashVaultEntrySnapshot(
                        excessId,
                        "bank-transfer-excess:" + approved.OrderId.ToLowerInvariant(),
                        "bank-transfer-excess-cash",
                        "cash-out",
                        (int)excessAmount,
                        "현금",
                        approved.SeatLabel,
                        approved.OrderedByMemberId,
                        approved.OrderedByName,
                        "계좌이체 초과 입금 현금 지급",
                        cashDetails,
                        nowText)
                    {
                        OriginChannel = "counter",
                        DrawerKind = "counter-drawer",
                        RelatedEntityKind = "product-order",
                        RelatedEntityId = approved.OrderId
                    }
                });
            // The method returns the number of rows it inserted. Any count other than exactly one
            // is treated as a payout already recorded for this order and raised as a conflict, so
            // no operation log is written for it.
            if (cashInserted != 1)
            {
                throw new MemberMileageTransactionConflictException("이 주문의 현금 지급 기록이 이미 있습니다. 금고 내역을 확인해 주세요.");
            }
            // The log reuses excessId and the cash details text, so the log row and the vault row
            // for one payout can be matched by id.
            InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(
                excessId,
                "product-order",
                "counter",
                approved.SeatLabel,
                approved.OrderedByMemberId,
                approved.OrderedByName,
                "계좌이체 초과 입금 현금 지급",
                cashDetails,
                (int)excessAmount,
                nowText));
            // The cash path changes no member row, so there is no snapshot to return and the
            // members last-saved timestamp is left alone.
            return null;
        }

        // An empty resolved member id fails at once, before any lookup. Otherwise the member must
        // load for update, match the requested id ignoring case, have no pending deletion request
        // and not be blocked from login. Failing any of these refuses the mileage credit, and no
        // mileage is granted.
        if (memberId.Length == 0 ||
            !TryLoadMemberForMileageTransactionUpdate(
                connection,
                transaction,
                key,
                memberId,
                out var member,
                out var resolvedMemberId,
                out var identityKind,
                out var fallbackRowKey) ||
            !string.Equals(member.MemberId, memberId, StringComparison.OrdinalIgnoreCase) ||
            MemberDeletionPolicy.IsDeletionRequested(member) ||
            member.IsLoginBlocked)
        {
            throw new MemberMileageTransactionConflictException("초과 금액을 적립할 활성 회원 계정을 찾을 수 없습니다.");
        }

        // A negative stored balance is raised to 0 before the excess is added. For example, a
        // balance of -500 plus an excess of 3,000 gives 3,000, not 2,500. A balance of
        // 2,147,483,000 plus 1,000 exceeds int.MaxValue and is refused, not wrapped around.
        var balance = Math.Max(0, member.MileageBalance) + excessAmount;
        if (balance > int.MaxValue)
            throw new MemberMileageTransactionConflictException("초과 금액을 더하면 마일리지 잔액 한도를 넘습니다.");
        // When the lookup matched the member through a fallback row, that row is deleted first.
        // The member is then written once under resolvedMemberId by the upsert below.
        if (!string.IsNullOrWhiteSpace(fallbackRowKey))
        {
            using var cleanup = new NpgsqlCommand("DELETE FROM members WHERE row_key=@id;", connection, transaction);
            cleanup.Parameters.AddWithValue("id", fallbackRowKey!);
            cleanup.ExecuteNonQuery();
        }
        // The stored member id becomes the resolved id, not the requested one, and the record
        // passes through NormalizeMemberForStorage before it is written.
        var next = NormalizeMemberForStorage(member with { MemberId = resolvedMemberId, MileageBalance = (int)balance });
        UpsertMember(connection, transaction, next, key, resolvedMemberId, identityKind, nowUtc);
        // The mileage log records the credited amount, the new balance and the order figures in
        // one details line, under the same excessId as the marker.
        InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(
            excessId,
            "mileage",
            "server",
            approved.SeatLabel,
            resolvedMemberId,
            member.MemberName,
            "계좌이체 초과 입금 마일리지 적립",
            $"마일리지 적립 {excessAmount:N0}원 / 잔액 {balance:N0}원 / 주문 {approved.OrderId} / 입금 {depositedAmount:N0}원 / 이체 요청 {dueAmount:N0}원",
            (int)excessAmount,
            nowUtc.ToString("O", CultureInfo.InvariantCulture)));
        // Only the mileage path updates the members timestamp, because only this path writes a
        // member row.
        UpsertMeta(connection, transaction, LastMembersSavedKey, nowUtc.ToString("O", CultureInfo.InvariantCulture));
        return next;
    }

    /// <summary>
    /// Stores the time coupon bought by a bank-transfer time-charge order, once only. The order and
    /// the coupon must name the same owner. After the owner locks are taken, an existing coupon id
    /// ends the call with nothing written, so repeated calls never add cash vault entries or
    /// waiting tickets a second time.
    /// </summary>
    private void SaveBankTransferExcessTimeCoupon(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        ProductOrderRecordSnapshot order,
        TimeCouponSnapshot coupon,
        System.DateTime nowUtc,
        bool createGuestWaitingTicket)
    {
        // A blank TimeChargeOwnerType on the order counts as "Member". The owner type and owner id
        // are then compared ignoring case: for example, order owner type "" against coupon owner
        // type "member" passes.
        if (!string.Equals(order.OrderKind, "time-charge", StringComparison.OrdinalIgnoreCase) ||
            (!string.Equals(coupon.OwnerType, string.IsNullOrWhiteSpace(order.TimeChargeOwnerType) ? "Member" : order.TimeChargeOwnerType, StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(coupon.OwnerId, order.TimeChargeOwnerId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new MemberMileageTransactionConflictException("시간 충전 대상 회원이 일치하지 않습니다.");
        }
        // The owner locks are taken before the coupon is read for update, so the existence check
        // and the insert below happen while the locks are held.
        AcquireTimeCouponOwnerLocks(connection, transaction, new[] { coupon });
        var currentCoupon = LoadTimeCouponForUpdate(connection, transaction, key, coupon.CouponId);
        // This runs before the early return, so an existing coupon whose owner differs from the
        // incoming one is still checked, even though nothing is written afterward.
        EnsureTimeCouponOwnerIsImmutable(currentCoupon, coupon);
        if (currentCoupon is not null) return;
        UpsertTimeCoupon(connection, transaction, coupon, key, false);
        // The cash vault entries are built from the coupon, so they are inserted only on the same
        // call that first stores the coupon.
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            key,
            CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(coupon, nowUtc, true));
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, nowUtc.ToString("O", CultureInfo.InvariantCulture));
        // A ticket is written only when the caller asks for one and
        // GuestTimeChargeWaitingTicket.Create returns a ticket for this coupon. A null result
        // skips the ticket step.
        if (createGuestWaitingTicket && GuestTimeChargeWaitingTicket.Create(coupon, System.DateTime.Now) is { } ticket)
        {
            // Existing tickets are read outside this transaction, but only once the ticket lock is
            // held; any ticket for the same coupon is replaced so each coupon keeps at most one ticket.
            AcquireKioskGuestWaitingTicketsLock(connection, transaction);
            var tickets = LoadKioskGuestWaitingTickets().ToList();
            tickets.RemoveAll(item => string.Equals(item.CouponId, coupon.CouponId, StringComparison.OrdinalIgnoreCase));
            tickets.Add(ticket);
            RewriteKioskGuestWaitingTickets(connection, transaction, tickets, key);
        }
    }

    /// <summary>
    /// Goes through the same locked transaction as a write with no candidate, so it waits for any
    /// writer in progress and always commits without changing the list.
    /// </summary>
    public IReadOnlyList<BankTransferNameAlias> LoadBankTransferNameAliases()
    {
        return ChangeBankTransferNameAliases(null);
    }

    /// <summary>
    /// Normalization may drop the alias, which leaves the candidate null and turns the call into a
    /// plain load. SingleOrDefault throws if Normalize ever returns more than one entry for this
    /// single input.
    /// </summary>
    public IReadOnlyList<BankTransferNameAlias> RememberBankTransferNameAlias(
        string requestedName,
        string depositorName,
        string bankName)
    {
        var normalized = BankTransferNameAliasRules
            .Normalize(new[] { new BankTransferNameAlias(requestedName, depositorName, bankName) })
            .SingleOrDefault();
        return ChangeBankTransferNameAliases(normalized);
    }

    /// <summary>
    /// Reads, optionally appends one alias, and returns the resulting list. All of it happens under
    /// a transaction-scoped lock, so two concurrent calls cannot both read the old list and
    /// overwrite each other's addition.
    /// </summary>
    private IReadOnlyList<BankTransferNameAlias> ChangeBankTransferNameAliases(BankTransferNameAlias? candidate)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // A PostgreSQL advisory transaction lock works even when no meta row exists yet, which FOR
        // UPDATE alone cannot cover. The lock is released when the transaction commits or rolls
        // back.
        using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction))
        {
            lockCommand.Parameters.AddWithValue("key", BankTransferNameAliasesMetaKey);
            lockCommand.ExecuteNonQuery();
        }
        // The same key decrypts the stored list and encrypts any rewritten list, so the row stays
        // readable with the key current at the time of the call.
        var protectionKey = GetCurrentEncryptionKey();
        IReadOnlyList<BankTransferNameAlias> aliases = Array.Empty<BankTransferNameAlias>();
        using (var command = new NpgsqlCommand("SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;", connection, transaction))
        {
            command.Parameters.AddWithValue("key", BankTransferNameAliasesMetaKey);
            // A missing or blank value leaves the list empty. A stored list is decrypted,
            // deserialized and normalized again on every read, so the returned list follows the
            // current normalization rules even for older rows.
            if (command.ExecuteScalar() is string encrypted && !string.IsNullOrWhiteSpace(encrypted))
            {
                aliases = BankTransferNameAliasRules.Normalize(
                    JsonSerializer.Deserialize<BankTransferNameAlias[]>(
                        EncryptionServices.Decrypt(encrypted, protectionKey),
                        SerializerOptions));
            }
        }
        // An alias already present by equality is neither appended nor written. The row is
        // rewritten only when the list grows, and then the whole list is serialized and encrypted
        // again.
        if (candidate is not null && !aliases.Contains(candidate))
        {
            aliases = aliases.Append(candidate).ToArray();
            var json = JsonSerializer.Serialize<IReadOnlyList<BankTransferNameAlias>>(aliases, SerializerOptions);
            UpsertMeta(connection, transaction, BankTransferNameAliasesMetaKey, EncryptionServices.Encrypt(json, protectionKey));
        }
        // The commit also runs on the read-only path, where it releases the advisory lock.
        transaction.Commit();
        return aliases;
    }

    /// <summary>
    /// Reads the lounge messages from one encrypted meta row without a transaction and filters them
    /// for the given member and time through ProjectLoungeMessages.
    /// </summary>
    public IReadOnlyList<ClientLoungeMessageSnapshot> LoadClientLoungeMessages(
        string? memberId,
        DateTime nowUtc)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        var key = GetCurrentEncryptionKey();
        // The decrypt callback deserializes into a list, so a stored JSON null becomes an empty
        // array. A missing row becomes an empty array through the ?? fallback, so the projection
        // always receives a non-null array.
        var parsed = ReadVersionedMeta<LoungeMessageRow[]>(
            connection,
            null,
            ClientLoungeMessagesKey,
            key,
            null,
            (encrypted) => (JsonSerializer.Deserialize<List<LoungeMessageRow>>(
                EncryptionServices.Decrypt(encrypted, key),
                SerializerOptions) ?? new List<LoungeMessageRow>()).ToArray())
            ?? Array.Empty<LoungeMessageRow>();
        return ProjectLoungeMessages(parsed, memberId, nowUtc);
    }
}
