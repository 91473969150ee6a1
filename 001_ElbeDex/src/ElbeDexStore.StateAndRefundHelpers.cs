/*
 * Produces integrated database backups and implements the counter bank-transfer refund helpers,
 * alongside lock objects and cached state fields for the store's other parts. A backup stages a
 * copy of the encryption key and runs the database dump. It then confirms the key file did not
 * change before bundling the dump, key copy, connection profile and storage directory. For
 * refunds, the balance is checked against a ledger of linked requests, matched by order ids,
 * source ids or deposit tokens. The refund row is then written under a status guard, and a cash
 * refund gets one idempotent cash-out entry in the cash vault ledger.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private readonly object _ensureCreatedSync = new();
    private readonly object _encryptionKeySync = new();
    private readonly object _connectionFailureSync = new();
    private readonly object _marketingParticipantReadPruneSync = new();
    private readonly object _cashVaultAuthoritativeRecoverySync = new();
    /// <summary>
    /// These timestamps start at DateTime.MinValue, which is earlier than any real UTC time.
    /// </summary>
    private DateTime _connectionRetryAfterUtc = DateTime.MinValue;
    private DateTime _lastRiotLeagueGameDataReadPruneAtUtc = DateTime.MinValue;
    private DateTime _lastRiotValorantGameDataReadPruneAtUtc = DateTime.MinValue;
    private DateTime _lastPubgGameDataReadPruneAtUtc = DateTime.MinValue;
    private DateTime _lastCashVaultAuthoritativeRecoveryAtUtc = DateTime.MinValue;

    public string BackupStorageDirectory { get; init; } = StoragePaths.BaseDirectory;
    private readonly object _gameDetailRetentionSync = new();
    private string _gameDetailCleanupGame = "";
    private string _gameDetailCleanupRow = "";
    private readonly object _memberSummarySnapshotSync = new();
    private DateTime _memberSummarySnapshotFullLoadUtc = DateTime.MinValue;
    private readonly object _parkingAutoRegistrationSchemaSync = new();
    private readonly object _rewardMileagePolicySync = new();
    private string _rewardMileagePolicyInputVersion = "";
    private string _rewardMileagePolicyConfiguration = "";
    private DateTime _rewardMileagePolicyLastRunUtc;
    private DateTime _rewardMileagePolicyNextDueUtc;
    /// <summary>
    /// Member and grant inputs are keyed with ordinal comparison, while the changed-owner set below
    /// ignores case.
    /// </summary>
    private readonly Dictionary<string, (DateTime Version, MemberProfileSnapshot Snapshot)> _rewardMileageMemberInputs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (DateTime Version, string MemberId, MemberMileageGrantSnapshot? Active)> _rewardMileageGrantInputs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _rewardMileageChangedOwners = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _dranedorSchemaGate = new();
    private readonly object _timeCouponOwnerSnapshotSync = new();
    private Dictionary<string, TimeCouponOwnerSnapshotRow> _timeCouponOwnerSnapshotRows = new(StringComparer.Ordinal);
    private DateTime _timeCouponOwnerSnapshotResetUtc = DateTime.MinValue;

    /// <summary>
    /// A null profile store falls back to a new PostgreSqlConnectionProfileStore, and a null key
    /// path falls back to StoragePaths.EncryptionKeyPath. DatabasePath holds the profile's display
    /// target rather than a file path.
    /// </summary>
    public ElbeDexStore(PostgreSqlConnectionProfileStore? profileStore = null, string? encryptionKeyPath = null)
    {
        var store = profileStore ?? new PostgreSqlConnectionProfileStore();
        _backupProfilePath = store.ProfilePath;
        _profile = store.LoadOrCreate();
        DatabasePath = _profile.DisplayTarget;
        EncryptionKeyPath = encryptionKeyPath ?? StoragePaths.EncryptionKeyPath;
    }
    public string DatabasePath { get; }
    public string EncryptionKeyPath { get; }
    public string BackupCommandPath => _profile.PgDumpPath;
    public Func<IDisposable>? SuspendExternalStateForRestore { get; set; }

    public DatabaseBackupBundle.Contents CreateIntegratedBackup(string backupPath, IProgress<long>? dumpedBytes = null,
        IProgress<BackupArchiveProgress>? archiveProgress = null)
    {
        // The schema is ensured and staff settings are loaded before anything is staged, so both
        // steps run before the dump starts.
        EnsureCreated();
        LoadStaffSettingsJson();
        // The workspace is disposed when the method returns or throws, so staged files live only
        // for the duration of this backup.
        using var workspace = new DatabaseBackupBundle.Workspace();
        var dumpPath = Path.Combine(workspace.Directory, "pc-cafe-database.backup");
        var stagedKeyPath = Path.Combine(workspace.Directory, "key.dat");
        // The key is read into memory before the dump, and this same byte array is compared after
        // the dump finishes.
        var keyBytes = File.ReadAllBytes(EncryptionKeyPath);
        File.WriteAllBytes(stagedKeyPath, keyBytes);
        // pg_dump 실행 중 암호화키가 바뀌면 키와 데이터가 어긋나므로 백업을 완료하지 않는다.
        CreateDatabaseDump(dumpPath, dumpedBytes);
        if (!keyBytes.AsSpan().SequenceEqual(File.ReadAllBytes(EncryptionKeyPath)))
        {
            throw new IOException("백업 중 DB 암호화키가 변경되어 백업을 완료하지 않았습니다. 다시 백업해 주세요.");
        }
        // The bundle combines the dump, the staged key copy, the connection profile file and the
        // backup storage directory.
        return DatabaseBackupBundle.Create(backupPath, dumpPath, stagedKeyPath, _backupProfilePath, BackupStorageDirectory, archiveProgress);
    }

    /// <summary>
    /// Sums what is already refunded from ledger entries tied to the request. It fails if that sum
    /// differs from requested.PreviouslyRefundedAmount, meaning the caller's view is stale, or if
    /// the sum plus amount exceeds ConfirmedTransferAmount. Example: confirmed 10000, one linked
    /// entry completed 3000, previously refunded 3000; amount 7000 passes, while amount 8000 gives
    /// 11000 and fails.
    /// </summary>
    private static bool TryValidateCounterRefundRemainingBalance(
        BankTransferRefundRequestSnapshot requested,
        IReadOnlyList<BankTransferRefundRequestSnapshot> ledger,
        int amount,
        out string error)
    {
        error = string.Empty;
        long already = 0;
        HashSet<string> requestedOrders = CounterRefundOrderIds(requested);
        HashSet<string> requestedDepositTokens = CounterRefundDepositTokens(requested);

        // 주문 환불과 입금 전액 환불은 같은 은행 입금 건을 담보로 한다. 구형 주문 장부처럼
        // 원하는 식별자가 비어 있는 항목이 있어도 입금 식별자까지 연결되는 한 과환불로 본다.
        foreach (BankTransferRefundRequestSnapshot current in ledger.Where(item =>
            string.Equals(requested.OrderId, item.OrderId, StringComparison.OrdinalIgnoreCase)
            || (requested.SourceKind is "order" or "session" or "seat_inactive_gap"
                && item.SourceKind == requested.SourceKind
                && requested.SourceId.Length > 0
                && string.Equals(requested.SourceId, item.SourceId, StringComparison.OrdinalIgnoreCase))
            || (item.SourceKind == "deposit"
                && (requestedOrders.Overlaps(CounterRefundOrderIds(item))
                    || requestedDepositTokens.Overlaps(CounterRefundDepositTokens(item))))))
        {
            // Unlike the filter above, this test does not limit the source kind, so two deposit
            // requests sharing a SourceId also count as the same source.
            bool sameSource = string.Equals(requested.OrderId, current.OrderId, StringComparison.OrdinalIgnoreCase)
                || (requested.SourceKind == current.SourceKind
                    && requested.SourceId.Length > 0
                    && string.Equals(requested.SourceId, current.SourceId, StringComparison.OrdinalIgnoreCase));
            bool overlaps = requestedOrders.Overlaps(CounterRefundOrderIds(current));
            bool sameDeposit = requestedDepositTokens.Overlaps(CounterRefundDepositTokens(current));
            // A non-deposit request that meets a linked deposit refund is rejected unless that
            // deposit refund was counter-initiated and either has a per-order breakdown, has a
            // zero sales refund amount, or does not affect sales.
            if (requested.SourceKind != "deposit" && current.SourceKind == "deposit" && (overlaps || sameDeposit))
            {
                // 카운터에서 처리한 입금 건 환불은 이 주문에 배분된 환불액만 이미 환불된 금액으로 합산한다.
                if (current.IsCounterInitiated
                    && (current.OrderRefundAmounts.Count > 0
                        || current.SalesRefundAmount is 0 || !current.AffectsSales))
                {
                    // Only the shares for the requested orders are counted. Example: breakdown {A:
                    // 2000, B: 1500} with requested orders {A} adds 2000.
                    already += current.OrderRefundAmounts
                        .Where(item => requestedOrders.Contains(item.Key))
                        .Sum(item => (long)item.Value);
                    continue;
                }

                error = "이 결제의 입금 건에서 이미 환불이 처리되었습니다. 입금 건의 남은 환불액을 확인해 주세요.";
                return false;
            }

            // A deposit token match alone counts only when the request is itself a deposit refund,
            // because deposit entries for other kinds were settled above.
            if (sameSource || overlaps || (requested.SourceKind == "deposit" && sameDeposit))
            {
                already += current.CompletedAmount;
            }
        }

        // Exact equality is required, so a refund recorded elsewhere since the list was loaded
        // fails even when the total would still fit.
        if (already != requested.PreviouslyRefundedAmount || already + amount > requested.ConfirmedTransferAmount)
        {
            error = "환불 잔액이 변경되었거나 가능한 금액을 초과했습니다. 목록을 새로고침해 주세요.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects RelatedOrderIds case-insensitively. An order-kind request also adds its SourceId,
    /// or its OrderId when SourceId is empty, and blank ids are dropped.
    /// </summary>
    private static HashSet<string> CounterRefundOrderIds(BankTransferRefundRequestSnapshot request)
    {
        HashSet<string> result = new(request.RelatedOrderIds, StringComparer.OrdinalIgnoreCase);
        if (request.SourceKind == "order")
        {
            result.Add(request.SourceId.Length > 0 ? request.SourceId : request.OrderId);
        }
        result.RemoveWhere(string.IsNullOrWhiteSpace);
        return result;
    }

    /// <summary>
    /// Merges DepositKeyTokens with the legacy DepositKeyToken split on '|'. If every part is 32
    /// hex digits, the parts are added as tokens. Otherwise the whole legacy string is added
    /// together with the first 32 hex characters of the SHA-256 hash of its uppercased UTF-8 form,
    /// lowercased, so a raw key can match entries that hold only its hashed token. Example: "ab|cd"
    /// is not hex tokens, so it adds "ab|cd" and its hash token.
    /// </summary>
    private static HashSet<string> CounterRefundDepositTokens(BankTransferRefundRequestSnapshot request)
    {
        HashSet<string> result = new(request.DepositKeyTokens, StringComparer.OrdinalIgnoreCase);
        string legacy = (request.DepositKeyToken ?? string.Empty).Trim();
        string[] parts = legacy.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // 구조화된 토큰은 32자리 16진수뿐이다. 그렇지 않으면 원문 키와 그 해시 토큰을 함께 등록한다.
        if (parts.Length > 0 && parts.All(static part => part.Length == 32 && part.All(Uri.IsHexDigit)))
        {
            result.UnionWith(parts);
        }
        else if (legacy.Length > 0)
        {
            result.Add(legacy);
            result.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(legacy.ToUpperInvariant()))).Substring(0, 32).ToLowerInvariant());
        }
        result.RemoveWhere(string.IsNullOrWhiteSpace);
        return result;
    }

    /// <summary>
    /// Inserts a new row or updates an existing one. The update only matches a row whose current
    /// status equals expectedStatus, which defaults to "approved". The plain columns repeat
    /// selected fields, while the payload holds the whole snapshot as JSON encrypted with key.
    /// </summary>
    private static void WriteCounterBankTransferRefund(NpgsqlConnection connection, NpgsqlTransaction transaction,
        string key, BankTransferRefundRequestSnapshot saved, bool insert,
        string expectedStatus = "approved")
    {
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = insert
            ? """
              INSERT INTO bank_transfer_refund_requests
              (request_id, order_id, seat_label, owner_member_id, status, requested_amount, completed_amount,
               requested_at_utc, processed_at_utc, payload, updated_at_utc)
              VALUES (@requestId, @orderId, @seat, @owner, @status, @requested, @completed, @requestedAt, @processedAt, @payload, @updatedAt);
              """
            : """
              UPDATE bank_transfer_refund_requests SET status=@status, requested_amount=@requested,
              completed_amount=@completed, processed_at_utc=@processedAt, payload=@payload, updated_at_utc=@updatedAt
              WHERE request_id=@requestId AND status=@expectedStatus;
              """;
        command.Parameters.AddWithValue("requestId", saved.RequestId);
        command.Parameters.AddWithValue("expectedStatus", expectedStatus);
        command.Parameters.AddWithValue("orderId", saved.OrderId);
        command.Parameters.AddWithValue("seat", saved.SeatLabel);
        command.Parameters.AddWithValue("owner", saved.OwnerMemberId);
        command.Parameters.AddWithValue("status", saved.Status);
        command.Parameters.AddWithValue("requested", saved.RequestedAmount);
        command.Parameters.AddWithValue("completed", saved.CompletedAmount);
        command.Parameters.AddWithValue("requestedAt", ParseTimestampUtc(saved.RequestedAtUtc));
        command.Parameters.AddWithValue("processedAt", ParseTimestampUtc(ResolveRefundProcessedAtUtc(saved)));
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(saved, SerializerOptions), key));
        command.Parameters.AddWithValue("updatedAt", DateTime.UtcNow);
        // When no row is affected, for example because another process already moved the status
        // away from expectedStatus, this throws instead of silently overwriting or skipping the
        // write.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("환불 상태가 변경되어 저장하지 못했습니다.");
        }
    }

    /// <summary>
    /// Runs only for cash refunds. The source event id is fixed per request, so repeated calls find
    /// the earlier payout and verify it instead of adding a second cash-out.
    /// </summary>
    private static void EnsureCounterRefundCashPayout(NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        BankTransferRefundRequestSnapshot refund)
    {
        if (refund.RefundMethod != "cash")
        {
            return;
        }
        // 카운터 계좌이체 환불의 현금 지급은 한 번만 금고 원장에 기록한다.
        var sourceId = "bank-transfer-refund:" + refund.RequestId + ":cash-payout";
        // The ledger lock is taken before the lookup, and the check-then-insert below depends on
        // it. FOR UPDATE also locks any existing row for this transaction.
        AcquireCashVaultLedgerTransactionLock(connection, transaction);
        using (var existingCommand = connection.CreateCommand())
        {
            existingCommand.Transaction = transaction;
            existingCommand.CommandText = "SELECT payload FROM cash_vault_entries WHERE source_event_id=@id FOR UPDATE;";
            existingCommand.Parameters.AddWithValue("id", sourceId);
            var existingPayload = existingCommand.ExecuteScalar() as string;
            if (existingPayload is not null)
            {
                var existing = ReadCashVaultEntryPayload(existingPayload, key);
                // An existing entry that cannot be read, or whose amount or entry kind differs
                // from this refund, throws rather than being corrected in place.
                if (existing is null || existing.Amount != refund.CompletedAmount || existing.EntryKind != "cash-out")
                {
                    throw new InvalidOperationException("환불 현금 지급 원장이 기존 기록과 일치하지 않습니다.");
                }
                return;
            }
        }
        // The row key is the source id with an "authoritative:" prefix. Example: request R1 gives
        // source "bank-transfer-refund:R1:cash-payout" and row key
        // "authoritative:bank-transfer-refund:R1:cash-payout".
        var entry = new CashVaultEntrySnapshot(
            "authoritative:" + sourceId,
            sourceId,
            "bank-transfer-refund",
            "cash-out",
            refund.CompletedAmount,
            "현금",
            refund.SeatLabel,
            refund.OwnerMemberId,
            refund.OwnerName,
            "계좌이체 환불 현금 지급",
            refund.OrderSummary,
            refund.CompletedAtUtc)
        {
            OriginChannel = "counter",
            DrawerKind = "counter-drawer",
            RelatedEntityKind = "bank-transfer-refund",
            RelatedEntityId = refund.RequestId,
            CashierStaffName = refund.ProcessedBy,
            RecordedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        };
        // Shift attribution is applied before serialization, so the encrypted payload and the
        // inserted columns reflect the attributed entry.
        entry = CashVaultDefaults.AttributeEntryToShift(entry, LoadCashVaultShiftSnapshots(connection, transaction, key));
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO cash_vault_entries (row_key, source_event_id, source_kind, entry_kind, amount, payload, created_at_utc)
            VALUES (@id, @event, @source, @kind, @amount, @payload, @createdAt);
            """;
        insert.Parameters.AddWithValue("id", entry.EntryId);
        insert.Parameters.AddWithValue("event", entry.SourceEventId);
        insert.Parameters.AddWithValue("source", entry.SourceKind);
        insert.Parameters.AddWithValue("kind", entry.EntryKind);
        insert.Parameters.AddWithValue("amount", entry.Amount);
        insert.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(entry, SerializerOptions), key));
        // created_at_utc comes from the entry's CreatedAtUtc value, while RecordedAtUtc in the
        // payload holds the current time.
        insert.Parameters.AddWithValue("createdAt", ParseTimestampUtc(entry.CreatedAtUtc));
        insert.ExecuteNonQuery();
        // The meta timestamp is written in the same transaction as the insert, so it is kept only
        // if the transaction commits.
        UpsertMeta(connection, transaction, LastCashVaultEntriesSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        // Closed-shift totals are recalculated with the new entry passed as the only changed
        // entry.
        RecalculateClosedCashVaultShiftsForEntries(connection, transaction, key, [entry]);
    }
}
