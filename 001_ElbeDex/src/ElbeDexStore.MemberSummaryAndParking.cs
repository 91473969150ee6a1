/*
 * Loads member summaries through an incremental cache, answers owner queries (refund requests, a
 * member's mileage logs, prior visitors), and stores parking auto-registration records as
 * encrypted JSON payloads. For member summaries, the first call does a full decrypted load, as
 * does a key change or an elapsed reload interval. Other calls scan only row metadata (updated
 * time, payload size, xmin) and decrypt just the rows that differ, inside one repeatable-read
 * transaction. Every parking registration read goes through QueryParkingAutoRegistrations, which
 * checks each decrypted payload against its columns and moves bad open rows to 'unknown'. Writes
 * bind their columns through AddParkingAutoRegistrationParameters, and the parking schema is
 * created lazily behind a flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Npgsql;

namespace ElbeDex;

/// <summary>
/// 관리자 앱 데이터 저장소 — 모든 데이터를 PostgreSQL에 암호화하여 저장합니다.
/// </summary>
public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns members in sort_order, then row_key order. The lock makes concurrent callers wait,
    /// so the cache fields (rows, key, full-load time) are always read and replaced together, even
    /// though database I/O runs while it is held.
    /// </summary>
    public IReadOnlyList<MemberProfileSnapshot> LoadMemberSummariesSnapshot()
    {
        EnsureCreated();
        // The key is read before taking the lock and compared with the key the cache was built
        // under.
        var key = GetCurrentEncryptionKey();
        lock (_memberSummarySnapshotSync)
        {
            using var connection = OpenConnection();
            // RepeatableRead makes the metadata scan and the later payload fetch see the same
            // snapshot. Every key judged changed is then found again with matching metadata.
            using var transaction = connection.BeginTransaction(IsolationLevel.RepeatableRead);
            var now = DateTime.UtcNow;
            // A full reload happens when there is no cache, the key changed, the reload interval
            // passed, or the clock went backwards. For example, if the clock steps back an hour,
            // now is earlier than the last load, and without that test the next full reload would
            // be delayed by that hour.
            if (_memberSummarySnapshotRows == null
                || !string.Equals(_memberSummarySnapshotKey, key, StringComparison.Ordinal)
                || now - _memberSummarySnapshotFullLoadUtc > MemberSummarySnapshotFullReloadInterval
                || now < _memberSummarySnapshotFullLoadUtc)
            {
                // Clearing first means that if the full load throws, the next call sees no cache
                // and tries a full load again instead of reusing rows under the old key.
                _memberSummarySnapshotRows = null;
                var (fullRows, fullOrder) = LoadAllMemberSummarySnapshotRows(connection, transaction, key);
                // Commit happens before the new rows are published to the cache fields.
                transaction.Commit();
                _memberSummarySnapshotRows = fullRows;
                _memberSummarySnapshotKey = key;
                _memberSummarySnapshotFullLoadUtc = now;
                return BuildMemberSummarySnapshotResult(fullRows, fullOrder);
            }

            var cachedRows = _memberSummarySnapshotRows;
            var order = new List<string>();
            var changedIds = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // This scan reads only cheap change signals: pg_column_size gives the stored
                // payload size, and xmin is PostgreSQL's row-version transaction id, which changes
                // on every update. The payload itself is not read.
                command.CommandText = "SELECT row_key, updated_at_utc, pg_column_size(payload), xmin::text FROM members ORDER BY sort_order ASC, row_key ASC;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var rowKey = reader.GetString(0);
                    var updatedAt = reader.GetFieldValue<DateTime>(1);
                    // A NULL payload gets size -1 so it still compares equal between scans.
                    var storedSize = reader.IsDBNull(2) ? -1 : reader.GetInt32(2);
                    var rowVersion = reader.GetString(3);
                    order.Add(rowKey);
                    // A row is reloaded if it is new or if any of the three signals differs. A row
                    // rewritten with the same updated_at_utc and the same payload size still gets
                    // a new xmin, so it is reloaded.
                    if (!cachedRows.TryGetValue(rowKey, out var cached)
                        || cached.UpdatedAtUtc != updatedAt
                        || cached.StoredSize != storedSize
                        || !string.Equals(cached.RowVersion, rowVersion, StringComparison.Ordinal))
                    {
                        changedIds.Add(rowKey);
                    }
                }
            }

            // The merged map is built fresh from this scan's keys, so members deleted since the
            // last call drop out of the cache.
            var merged = new Dictionary<string, MemberSummarySnapshotRow>(cachedRows.Count, StringComparer.Ordinal);
            var changedIdSet = changedIds.ToHashSet(StringComparer.Ordinal);
            foreach (var rowKey in order)
            {
                if (!changedIdSet.Contains(rowKey) && cachedRows.TryGetValue(rowKey, out var cached))
                    merged[rowKey] = cached;
            }

            if (changedIds.Count > 0)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Only changed keys are fetched, passed as one array parameter to ANY.
                command.CommandText = "SELECT row_key, updated_at_utc, pg_column_size(payload), xmin::text, payload FROM members WHERE row_key = ANY(@rowKeys);";
                command.Parameters.AddWithValue("rowKeys", changedIds.ToArray());
                // SequentialAccess requires reading columns in increasing order, which the loop
                // below does, with the large payload column last.
                using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
                // One decrypt reader is reused for every changed row in this batch.
                using var decrypt = new EncryptionServices.JsonDecryptReader(key);
                while (reader.Read())
                {
                    var rowKey = reader.GetString(0);
                    var updatedAt = reader.GetFieldValue<DateTime>(1);
                    var storedSize = reader.IsDBNull(2) ? -1 : reader.GetInt32(2);
                    var rowVersion = reader.GetString(3);
                    var payload = reader.GetString(4);
                    // Summaries skip the history fields, so cached members do not carry them.
                    var member = DeserializeMemberProfileWithReader(decrypt, payload, includeHistoryFields: false);
                    merged[rowKey] = new MemberSummarySnapshotRow(updatedAt, storedSize, rowVersion, member);
                }
            }

            // Only the rows are replaced here, not the full-load time, so incremental passes never
            // postpone the periodic full reload.
            transaction.Commit();
            _memberSummarySnapshotRows = merged;
            return BuildMemberSummarySnapshotResult(merged, order);
        }
    }

    /// <summary>
    /// Runs a single pass over every member row with the same ordering as the incremental scan. It
    /// returns both the decrypted rows and the key order.
    /// </summary>
    private static (Dictionary<string, MemberSummarySnapshotRow> Rows, List<string> Order) LoadAllMemberSummarySnapshotRows(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        var rows = new Dictionary<string, MemberSummarySnapshotRow>(StringComparer.Ordinal);
        var order = new List<string>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT row_key, updated_at_utc, pg_column_size(payload), xmin::text, payload FROM members ORDER BY sort_order ASC, row_key ASC;";
        using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
        using var decrypt = new EncryptionServices.JsonDecryptReader(key);
        while (reader.Read())
        {
            var rowKey = reader.GetString(0);
            var updatedAt = reader.GetFieldValue<DateTime>(1);
            var storedSize = reader.IsDBNull(2) ? -1 : reader.GetInt32(2);
            var rowVersion = reader.GetString(3);
            var payload = reader.GetString(4);
            var member = DeserializeMemberProfileWithReader(decrypt, payload, includeHistoryFields: false);
            rows[rowKey] = new MemberSummarySnapshotRow(updatedAt, storedSize, rowVersion, member);
            order.Add(rowKey);
        }
        return (rows, order);
    }

    /// <summary>
    /// Walks the order list and skips keys whose row or member is missing. Each result is a
    /// with-copy whose ProductDiscounts is a new collection, so a caller changing that collection
    /// does not change the cached member; other reference members are still shared.
    /// </summary>
    private static List<MemberProfileSnapshot> BuildMemberSummarySnapshotResult(
        IReadOnlyDictionary<string, MemberSummarySnapshotRow> rows,
        IReadOnlyList<string> order)
    {
        var list = new List<MemberProfileSnapshot>(order.Count);
        foreach (var rowKey in order)
        {
            if (rows.TryGetValue(rowKey, out var row) && row.Member is not null)
            {
                var source = row.Member;
                list.Add(source with
                {
                    ProductDiscounts = source.ProductDiscounts is null
                        ? null
                        : [.. source.ProductDiscounts],
                });
            }
        }
        return list;
    }
    /// <summary>
    /// Decrypts every matching refund request in the time window, newest first with request_id as
    /// tie-break. Paging by skip and take is then left to OwnerBankTransferRefundPolicy.PageVisible
    /// in memory.
    /// </summary>
    public BankTransferRefundRequestListSnapshot QueryOwnerBankTransferRefundRequests(
        string? status,
        DateTime requestedSinceUtc,
        int skip,
        int take)
    {
        // Only these statuses are accepted; anything else throws before a connection is opened.
        if (status is not (null or "" or "requested" or "approved" or "completed" or "rejected"))
            throw new ArgumentException("지원하지 않는 사장님 환불 조회 상태입니다.", nameof(status));
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload FROM bank_transfer_refund_requests
WHERE requested_at_utc >= @since AND status = ANY(@statuses)
ORDER BY requested_at_utc DESC, request_id DESC;
""";
        command.Parameters.AddWithValue("since", NormalizeTimestampUtc(requestedSinceUtc));
        // A null or empty status expands to all four statuses, while "approved", for example,
        // binds just ["approved"].
        command.Parameters.AddWithValue(
            "statuses",
            string.IsNullOrEmpty(status)
                ? new[] { "requested", "approved", "completed", "rejected" }
                : new[] { status });
        return OwnerBankTransferRefundPolicy.PageVisible(
            ReadBankTransferRefundRequestRows(command, GetCurrentEncryptionKey()),
            skip,
            take);
    }

    /// <summary>
    /// A blank keyword after normalization matches every member. Otherwise it tries ID, name and
    /// contact first, then falls back to a digits-only match on the contact. For example, "010-12"
    /// gives digits "01012", and a contact "010 1234 5678" reduces to "01012345678", which contains
    /// it. "a1" fails the character check, and "7" has fewer than 2 digits, so both return false.
    /// </summary>
    private static bool MatchesOwnerMemberIdentitySearch(
        MemberProfileSnapshot member,
        string keyword)
    {
        var normalizedKeyword = InputSecurity.NormalizeMemberSearchText(keyword);
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
            return true;
        if (ContainsMemberSearchText(member.MemberId, normalizedKeyword)
            || ContainsMemberSearchText(member.MemberName, normalizedKeyword)
            || ContainsMemberSearchText(member.Contact, normalizedKeyword))
        {
            return true;
        }
        // keyword가 전화번호 기호(숫자·공백·()+-)로만 이루어지고 숫자가 2자 이상일 때만,
        // 연락처의 숫자열에 포함되면 매칭한다.
        if (!normalizedKeyword.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c) || (c is '(' or ')' or '+' or '-')))
            return false;
        var digits = new string(normalizedKeyword.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 2)
            return false;
        var memberDigits = new string((member.Contact ?? "").Where(char.IsAsciiDigit).ToArray());
        return memberDigits.Contains(digits, StringComparison.Ordinal);
    }
    /// <summary>
    /// The member ID lives inside the encrypted payload, so every mileage log in the range is read
    /// and decrypted, then filtered here. For example, with page 3 and pageSize 20, skip is 40;
    /// matches 41 to 60 are kept, and total keeps counting all matches for the page count.
    /// </summary>
    public OperationLogQueryResult QueryOwnerMemberMileage(
        string memberId,
        string startAtUtc,
        string endAtUtc,
        int page,
        int pageSize)
    {
        EnsureCreated();
        var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100);
        if (string.IsNullOrWhiteSpace(normalizedMemberId))
            throw new ArgumentException("회원 ID를 확인해 주세요.", nameof(memberId));
        var query = NormalizeOperationLogQuery(new OperationLogQueryRequest(
            startAtUtc,
            endAtUtc,
            "mileage",
            "",
            page,
            pageSize));
        // Page and PageSize come from the normalized query, not from the raw arguments.
        var skip = (query.Page - 1) * query.PageSize;
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        ApplyOperationLogQueryCommand(command, query);
        // The text is assigned after ApplyOperationLogQueryCommand, so any text that call set is
        // replaced while its bound parameters stay.
        command.CommandText = """
SELECT payload FROM operation_logs
WHERE created_at_utc >= @startAtUtc AND created_at_utc <= @endAtUtc AND log_kind = @logKind
ORDER BY created_at_utc DESC, row_key DESC;
""";
        var total = 0;
        var rows = new List<OperationLogSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = ReadOperationLogPayload(reader.GetString(0), key);
            // Logs that fail to read, or that belong to another member (compared
            // case-insensitively), are neither returned nor counted.
            if (snapshot is null
                || !string.Equals(snapshot.MemberId, normalizedMemberId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (total >= skip && rows.Count < query.PageSize)
                rows.Add(snapshot);
            total++;
        }
        return new OperationLogQueryResult(rows, total, query.Page, query.PageSize);
    }

    /// <summary>
    /// Returns which of the given members have a seat settlement strictly before beforeUtc. Blank
    /// IDs are dropped and duplicates are removed case-insensitively.
    /// </summary>
    public IReadOnlySet<string> LoadOwnerReportPriorVisitors(
        IEnumerable<string> memberIds,
        DateTime beforeUtc)
    {
        EnsureCreated();
        var ids = memberIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty input returns the empty set without opening a connection.
        if (ids.Length is 0)
            return result;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT member_id FROM seat_settlement_details WHERE member_id = ANY(@ids) AND settled_at_utc < @before;";
        command.Parameters.AddWithValue("ids", ids);
        command.Parameters.AddWithValue(
            "before",
            NormalizeTimestampUtc(beforeUtc));
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// This is a double-checked flag. The outer test skips the lock once the schema is ready, and
    /// the inner test keeps two threads from both running the SQL. The flag is set only after the
    /// SQL succeeds, so a failure is retried on the next call.
    /// </summary>
    private void EnsureParkingAutoRegistrationSchema(NpgsqlConnection connection)
    {
        if (_parkingAutoRegistrationSchemaReady)
            return;
        lock (_parkingAutoRegistrationSchemaSync)
        {
            if (_parkingAutoRegistrationSchemaReady)
                return;
            using var command = connection.CreateCommand();
            command.CommandText = ParkingAutoRegistrationSchemaSql;
            command.ExecuteNonQuery();
            _parkingAutoRegistrationSchemaReady = true;
        }
    }

    /// <summary>
    /// Returns false when a row with the same session_key already exists, because ON CONFLICT DO
    /// NOTHING then affects 0 rows. This makes inserts idempotent per session. A supplied
    /// CreatedAtUtc is kept, while UpdatedAtUtc is always set to now in round-trip "O" format.
    /// </summary>
    public bool TryInsertParkingAutoRegistration(ParkingAutoRegistrationSnapshot registration)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var now = DateTime.UtcNow;
        var prepared = registration with
        {
            CreatedAtUtc = string.IsNullOrWhiteSpace(registration.CreatedAtUtc)
                ? now.ToString("O", CultureInfo.InvariantCulture)
                : registration.CreatedAtUtc,
            UpdatedAtUtc = now.ToString("O", CultureInfo.InvariantCulture)
        };
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO parking_auto_registrations (registration_id, session_key, order_id, member_id, state, next_attempt_at_utc, payload, created_at_utc, updated_at_utc)
VALUES (@registrationId, @sessionKey, @orderId, @memberId, @state, @nextAttemptAtUtc, @payload, @createdAtUtc, @updatedAtUtc)
ON CONFLICT (session_key) DO NOTHING;
""";
        AddParkingAutoRegistrationParameters(command, prepared, key);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Matches on registration_id only. session_key and created_at_utc are bound but not in the SET
    /// list, so they keep their insert values. An unknown ID updates nothing and raises no error.
    /// </summary>
    public void UpdateParkingAutoRegistration(ParkingAutoRegistrationSnapshot registration)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var prepared = registration with { UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) };
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE parking_auto_registrations
SET order_id = @orderId,
    member_id = @memberId,
    state = @state,
    next_attempt_at_utc = @nextAttemptAtUtc,
    payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE registration_id = @registrationId;
""";
        AddParkingAutoRegistrationParameters(command, prepared, key);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The filter columns come from the same record that is encrypted into payload, so they agree
    /// with it; QueryParkingAutoRegistrations later rejects rows whose ID or state differ. A
    /// missing order or member becomes empty, and a missing state becomes queued. An unparsable
    /// next attempt becomes NULL, while unparsable timestamps fall back to now.
    /// </summary>
    private static void AddParkingAutoRegistrationParameters(NpgsqlCommand command, ParkingAutoRegistrationSnapshot registration, string key)
    {
        command.Parameters.AddWithValue("registrationId", registration.RegistrationId);
        command.Parameters.AddWithValue("sessionKey", registration.SessionKey);
        command.Parameters.AddWithValue("orderId", registration.OrderId ?? string.Empty);
        command.Parameters.AddWithValue("memberId", registration.MemberId ?? string.Empty);
        command.Parameters.AddWithValue("state", registration.State ?? ParkingAutoRegistrationSnapshot.QueuedState);
        command.Parameters.AddWithValue("nextAttemptAtUtc", TryParseUtc(registration.NextAttemptAtUtc) is { } nextAttemptAtUtc ? nextAttemptAtUtc : DBNull.Value);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(registration, SerializerOptions), key));
        command.Parameters.AddWithValue("createdAtUtc", TryParseUtc(registration.CreatedAtUtc) is { } createdAtUtc ? createdAtUtc : DateTime.UtcNow);
        command.Parameters.AddWithValue("updatedAtUtc", TryParseUtc(registration.UpdatedAtUtc) is { } updatedAtUtc ? updatedAtUtc : DateTime.UtcNow);
    }

    /// <summary>
    /// Returns queued rows whose next attempt is NULL or not later than utcNow, oldest first. The
    /// limit is clamped to 1..100, so 0 becomes 1 and 1000 becomes 100.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationSnapshot> LoadDueParkingAutoRegistrations(DateTime utcNow, int limit)
    {
        return QueryParkingAutoRegistrations(
            "WHERE state = @state AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc <= @now) ORDER BY created_at_utc ASC LIMIT @limit",
            command =>
            {
                command.Parameters.AddWithValue("state", ParkingAutoRegistrationSnapshot.QueuedState);
                command.Parameters.AddWithValue("now", utcNow);
                command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 100));
            });
    }

    /// <summary>
    /// Rows in the given state, oldest first, with the limit clamped to 1..500.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationSnapshot> LoadParkingAutoRegistrationsByState(string state, int limit)
    {
        return QueryParkingAutoRegistrations(
            "WHERE state = @state ORDER BY created_at_utc ASC LIMIT @limit",
            command =>
            {
                command.Parameters.AddWithValue("state", state);
                command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 500));
            });
    }

    /// <summary>
    /// Like the previous query but with no limit, so it returns every row in that state.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationSnapshot> LoadAllParkingAutoRegistrationsByState(string state)
    {
        return QueryParkingAutoRegistrations(
            "WHERE state = @state ORDER BY created_at_utc ASC",
            command =>
            {
                command.Parameters.AddWithValue("state", state);
            });
    }

    /// <summary>
    /// Returns processing rows whose updated_at_utc is before the cutoff, least recently updated
    /// first. The limit is clamped to 1..200.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationSnapshot> LoadStaleProcessingParkingAutoRegistrations(DateTime olderThanUtc, int limit)
    {
        return QueryParkingAutoRegistrations(
            "WHERE state = @state AND updated_at_utc < @olderThan ORDER BY updated_at_utc ASC LIMIT @limit",
            command =>
            {
                command.Parameters.AddWithValue("state", ParkingAutoRegistrationSnapshot.ProcessingState);
                command.Parameters.AddWithValue("olderThan", olderThanUtc);
                command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 200));
            });
    }

    /// <summary>
    /// A null session key becomes empty. The result is null when no row matches or when the
    /// matching row fails validation.
    /// </summary>
    public ParkingAutoRegistrationSnapshot? LoadParkingAutoRegistrationBySessionKey(string sessionKey)
    {
        return QueryParkingAutoRegistrations(
            "WHERE session_key = @sessionKey LIMIT 1",
            command =>
            {
                command.Parameters.AddWithValue("sessionKey", sessionKey ?? string.Empty);
            }).FirstOrDefault();
    }

    /// <summary>
    /// The newest rows in any state, with the limit clamped to 1..500.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationSnapshot> LoadRecentParkingAutoRegistrations(int limit = 30)
    {
        return QueryParkingAutoRegistrations(
            "ORDER BY created_at_utc DESC LIMIT @limit",
            command =>
            {
                command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 500));
            });
    }

    /// <summary>
    /// Counts from the state column without decrypting, so rows with bad payloads still count until
    /// a read moves them to 'unknown'.
    /// </summary>
    public int CountOpenParkingAutoRegistrations()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM parking_auto_registrations WHERE state IN ('queued', 'processing');";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// whereAndOrder is joined into the SQL text, and only the fixed clauses above are passed in,
    /// with their values bound through bind. Reading has a side effect: rejected rows that are
    /// still open are moved to 'unknown'.
    /// </summary>
    private IReadOnlyList<ParkingAutoRegistrationSnapshot> QueryParkingAutoRegistrations(string whereAndOrder, Action<NpgsqlCommand> bind)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        var registrations = new List<ParkingAutoRegistrationSnapshot>();
        var invalidIds = new List<string>();
        // This block ends the reader before the update below runs on the same connection, since
        // one connection cannot run a second command while a reader is open.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT registration_id, payload, state FROM parking_auto_registrations " + whereAndOrder + ";";
            bind(command);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var registration = JsonSerializer.Deserialize<ParkingAutoRegistrationSnapshot>(EncryptionServices.Decrypt(reader.GetString(1), key), SerializerOptions);
                    // Validity requires the payload ID and state to equal the columns, the
                    // required fields to be present, counts to be non-negative with
                    // RequestedMinutes above 0, and the state to be known. For example, payload
                    // "queued" against column "processing" is rejected.
                    var valid = registration is not null
                                && string.Equals(registration.RegistrationId, reader.GetString(0), StringComparison.Ordinal)
                                && string.Equals(registration.State, reader.GetString(2), StringComparison.Ordinal)
                                && !string.IsNullOrWhiteSpace(registration.SessionKey)
                                && !string.IsNullOrWhiteSpace(registration.OrderId)
                                && !string.IsNullOrWhiteSpace(registration.MemberId)
                                && !string.IsNullOrWhiteSpace(registration.PlateNo)
                                && registration.ConnectionKey is not null
                                && registration.EntryId is not null
                                && registration.CardType is not null
                                && registration.RequestedMinutes > 0
                                && registration.UsageMinutes >= 0
                                && registration.IssuedMinutes >= 0
                                && registration.IssuedPriceWon >= 0
                                && registration.Attempts >= 0
                                && registration.State is ParkingAutoRegistrationSnapshot.QueuedState
                                    or ParkingAutoRegistrationSnapshot.ProcessingState
                                    or ParkingAutoRegistrationSnapshot.AwaitingPaymentState
                                    or ParkingAutoRegistrationSnapshot.DoneState
                                    or ParkingAutoRegistrationSnapshot.ManualState
                                    or ParkingAutoRegistrationSnapshot.UnknownState;
                    if (valid)
                        registrations.Add(registration!);
                    else
                        invalidIds.Add(reader.GetString(0));
                }
                catch
                {
                    // Decryption or JSON failures are treated like failed validation.
                    invalidIds.Add(reader.GetString(0));
                }
            }
        }

        if (invalidIds.Count > 0)
        {
            using var command = connection.CreateCommand();
            // Only open states change, so done, manual and unknown rows keep their state even when
            // their payload is bad.
            command.CommandText = "UPDATE parking_auto_registrations SET state = 'unknown', updated_at_utc = @now WHERE registration_id = ANY(@ids) AND state IN ('queued', 'processing', 'awaiting-payment');";
            command.Parameters.AddWithValue("ids", invalidIds.ToArray());
            command.Parameters.AddWithValue("now", DateTime.UtcNow);
            command.ExecuteNonQuery();
        }

        return registrations;
    }

    /// <summary>
    /// 암호화키 변경 시 전량 재암호화 트랜잭션의 자동 등록 테이블 payload를 같은 트랜잭션에서 재암호화합니다.
    /// </summary>
    private static void RewriteParkingAutoRegistrationPayloadsForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string previousKey,
        string newKey)
    {
        // Runs the schema SQL inside the caller's transaction so both tables exist before they are
        // locked and read.
        using (var ensureSchema = connection.CreateCommand())
        {
            ensureSchema.Transaction = transaction;
            ensureSchema.CommandText = ParkingAutoRegistrationSchemaSql;
            ensureSchema.ExecuteNonQuery();
        }

        // The table and key column names are fixed literals, so the interpolated SQL below takes
        // no outside input.
        foreach (var (tableName, keyColumn) in new[]
                 {
                     ("parking_auto_registrations", "registration_id"),
                     ("parking_auto_registration_tickets", "ticket_id")
                 })
        {
            var rows = new List<(string Id, string Payload)>();
            using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // FOR UPDATE holds these rows until the caller's transaction ends, so no write
                // under the old key lands between the read and the rewrite.
                select.CommandText = $"SELECT {keyColumn}, payload FROM {tableName} FOR UPDATE;";
                using var reader = select.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        // Each payload is decrypted with the old key and encrypted with the new
                        // key in memory. All rows are collected before any update, because the
                        // reader must close first.
                        rows.Add((reader.GetString(0), EncryptionServices.Encrypt(EncryptionServices.Decrypt(reader.GetString(1), previousKey), newKey)));
                    }
                    catch
                    {
                        // 복호화할 수 없는 행은 재암호화하지 않고 건너뜁니다.
                    }
                }
            }

            // Rows that could not be decrypted keep their old ciphertext. In the registrations
            // table, such a row then fails decryption on its next read and, if open, becomes
            // 'unknown'.
            foreach (var row in rows)
            {
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = $"UPDATE {tableName} SET payload = @payload WHERE {keyColumn} = @id;";
                update.Parameters.AddWithValue("payload", row.Payload);
                update.Parameters.AddWithValue("id", row.Id);
                update.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Passes insert: true to the shared ticket writer.
    /// </summary>
    public void InsertParkingAutoRegistrationTicket(ParkingAutoRegistrationTicketSnapshot ticket)
    {
        WriteParkingAutoRegistrationTicket(ticket, insert: true);
    }

    /// <summary>
    /// Passes insert: false to the same writer for an existing ticket.
    /// </summary>
    public void UpdateParkingAutoRegistrationTicket(ParkingAutoRegistrationTicketSnapshot ticket)
    {
        WriteParkingAutoRegistrationTicket(ticket, insert: false);
    }
}
