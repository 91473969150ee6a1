/*
 * Stores parking auto-registration tickets, parking integration settings and the product mileage
 * ledger in PostgreSQL. Tickets and settings are serialized to JSON and encrypted with the current
 * key before writing, and loads decrypt them and check the plaintext against the unencrypted
 * columns. Work on one registration is serialized by a PostgreSQL session advisory lock held on a
 * dedicated connection inside a lease. Claiming a registration and reserving a ticket both run on
 * that lease's connection. Completing or canceling a parking order checks the ticket table under a
 * row lock, so an order with a ticket still sending cannot be closed.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Inserts or updates one ticket row depending on the flag. CreatedAtUtc keeps the caller's
    /// value when present and UpdatedAtUtc is always set to now. An update rewrites only
    /// send_state, payload and updated_at_utc, and a ticket id that matches no row changes nothing
    /// without an error.
    /// </summary>
    private void WriteParkingAutoRegistrationTicket(ParkingAutoRegistrationTicketSnapshot ticket, bool insert)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var now = DateTime.UtcNow;
        // The normalized copy is the one encrypted, so the timestamps inside the payload match the
        // columns written below.
        var normalizedTicket = ticket with
        {
            CreatedAtUtc = string.IsNullOrWhiteSpace(ticket.CreatedAtUtc)
                ? now.ToString("O", CultureInfo.InvariantCulture)
                : ticket.CreatedAtUtc,
            UpdatedAtUtc = now.ToString("O", CultureInfo.InvariantCulture)
        };
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = insert
            ? """
              INSERT INTO parking_auto_registration_tickets (ticket_id, registration_id, send_state, payload, created_at_utc, updated_at_utc)
              VALUES (@ticketId, @registrationId, @sendState, @payload, @createdAtUtc, @updatedAtUtc);
              """
            : """
              UPDATE parking_auto_registration_tickets
              SET send_state = @sendState, payload = @payload, updated_at_utc = @updatedAtUtc
              WHERE ticket_id = @ticketId;
              """;
        command.Parameters.AddWithValue("ticketId", normalizedTicket.TicketId);
        command.Parameters.AddWithValue("registrationId", normalizedTicket.RegistrationId);
        command.Parameters.AddWithValue("sendState", normalizedTicket.SendState);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(normalizedTicket, SerializerOptions), key));
        // An unparsable CreatedAtUtc string still stores a valid column value by falling back to
        // the current time.
        command.Parameters.AddWithValue("createdAtUtc", TryParseUtc(normalizedTicket.CreatedAtUtc) ?? now);
        command.Parameters.AddWithValue("updatedAtUtc", now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every ticket for the registration, oldest first, or an empty list when there are
    /// none. One row that fails to decrypt or validate fails the whole load.
    /// </summary>
    public IReadOnlyList<ParkingAutoRegistrationTicketSnapshot> LoadParkingAutoRegistrationTickets(string registrationId)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ticket_id, registration_id, payload, send_state FROM parking_auto_registration_tickets WHERE registration_id = @registrationId ORDER BY created_at_utc ASC;";
        command.Parameters.AddWithValue("registrationId", registrationId);
        var tickets = new List<ParkingAutoRegistrationTicketSnapshot>();
        using var reader = command.ExecuteReader(CommandBehavior.Default);
        while (reader.Read())
        {
            ParkingAutoRegistrationTicketSnapshot ticket;
            try
            {
                ticket = JsonSerializer.Deserialize<ParkingAutoRegistrationTicketSnapshot>(
                    EncryptionServices.Decrypt(reader.GetString(2), key), SerializerOptions)
                    ?? throw new InvalidDataException("자동 주차등록 권 원장이 비어 있습니다.");
                // The decrypted ids and state must equal the plaintext columns, so a payload moved
                // to another row or a column edited on its own is rejected. The ticket must also
                // have a type, positive minutes, a non-negative price and one of the five known
                // send states.
                if (!string.Equals(ticket.TicketId, reader.GetString(0), StringComparison.Ordinal)
                    || !string.Equals(ticket.RegistrationId, reader.GetString(1), StringComparison.Ordinal)
                    || !string.Equals(ticket.SendState, reader.GetString(3), StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(ticket.TypeId)
                    || ticket.Minutes <= 0
                    || ticket.PriceWon < 0
                    || ticket.SendState is not ("sending" or "sent" or "confirmed" or "failed" or "unknown"))
                {
                    throw new InvalidDataException("자동 주차등록 권 원장의 식별자 또는 지급 상태가 올바르지 않습니다.");
                }
            }
            catch (Exception ex)
            {
                // This also catches the validation exception above, so callers always see this
                // outer message with the specific cause as the inner exception.
                throw new InvalidDataException("자동 주차등록 권 원장을 읽지 못했습니다.", ex);
            }
            tickets.Add(ticket);
        }
        return tickets;
    }

    /// <summary>
    /// Parses a round-trip timestamp and returns it as UTC, or null when the text is null, empty or
    /// unparsable. A value ending in Z stays UTC, a value with an offset such as +09:00 parses as
    /// Local and is converted, and a value with no offset is labeled UTC without shifting.
    /// </summary>
    private static DateTime? TryParseUtc(string value)
    {
        if (!DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed))
        {
            return null;
        }
        return parsed.Kind == DateTimeKind.Utc
            ? parsed
            : parsed.Kind == DateTimeKind.Local
                ? parsed.ToUniversalTime()
                : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>
    /// Reads the encrypted settings from the meta table, returns defaults when the row is missing
    /// or blank, and otherwise decrypts, deserializes and normalizes the value.
    /// </summary>
    public ParkingIntegrationSettingsSnapshot LoadParkingIntegrationSettings()
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ParkingIntegrationSettingsMetaKey);
        // The type test covers both a missing row, where the scalar is null, and a database NULL.
        if (command.ExecuteScalar() is not string payload || string.IsNullOrWhiteSpace(payload))
        {
            return ParkingIntegrationSettingsDefaults.CreateDefaultSettings();
        }

        return ParkingIntegrationSettingsDefaults.Normalize(
            JsonSerializer.Deserialize<ParkingIntegrationSettingsSnapshot>(EncryptionServices.Decrypt(payload, key), SerializerOptions));
    }

    /// <summary>
    /// Normalizes the settings, stamps UpdatedAtUtc only when the caller left it blank, encrypts
    /// the value and upserts it in a transaction. The normalized copy is returned so the caller
    /// holds exactly what was stored.
    /// </summary>
    public ParkingIntegrationSettingsSnapshot SaveParkingIntegrationSettings(ParkingIntegrationSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = ParkingIntegrationSettingsDefaults.Normalize(settings);
        if (string.IsNullOrWhiteSpace(normalized.UpdatedAtUtc))
        {
            normalized = normalized with { UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) };
        }

        var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(normalized, SerializerOptions), key);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        UpsertMeta(connection, transaction, ParkingIntegrationSettingsMetaKey, payload);
        transaction.Commit();
        return normalized;
    }

    public ParkingAutoRegistrationLease? TryAcquireParkingAutoRegistrationLease(string registrationId)
    {
        EnsureCreated();
        ArgumentException.ThrowIfNullOrWhiteSpace(registrationId);
        ThrowIfConnectionRetrySuppressed();
        // Advisory locks belong to the database session. Pooling and multiplexing are off so the
        // lock stays on this one physical connection and is released when the connection closes.
        // The 15-second keepalive keeps an idle lease connection from being dropped.
        var sessionBuilder = new NpgsqlConnectionStringBuilder(_profile.AppConnectionString)
        {
            Pooling = false,
            Multiplexing = false,
            KeepAlive = 15
        };
        var connection = new NpgsqlConnection(sessionBuilder.ConnectionString);
        try
        {
            connection.Open();
            ClearConnectionFailure();
            EnsureParkingAutoRegistrationSchema(connection);
            // The lock key is the first 8 bytes of a SHA-256 hash read as a big-endian signed
            // 64-bit number. The same registration id gives the same key in every process, so all
            // callers contend for one lock.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("pccafe:parking:auto:" + registrationId));
            var lockKey = BinaryPrimitives.ReadInt64BigEndian(hash);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT pg_try_advisory_lock(@key);";
            command.Parameters.AddWithValue("key", lockKey);
            // pg_try_advisory_lock returns false immediately when another session holds the lock.
            // The caller then gets null instead of blocking, and the unused connection is closed.
            if (command.ExecuteScalar() is not true)
            {
                connection.Dispose();
                return null;
            }
            // The open connection now belongs to the lease, which is why it is not disposed on
            // this path.
            return new ParkingAutoRegistrationLease(registrationId, connection);
        }
        catch (Exception ex)
        {
            // Any failure after the connection is created closes it and records the failure before
            // rethrowing.
            connection.Dispose();
            MarkConnectionFailure(ex);
            throw;
        }
    }

    /// <summary>
    /// Moves a due queued registration to processing with a compare-and-swap. It reads the raw
    /// ciphertext, loads the decrypted snapshot and checks it again, then updates only if the
    /// stored ciphertext is unchanged. A concurrent write between the read and the update makes the
    /// update touch zero rows, and the method returns null.
    /// </summary>
    public ParkingAutoRegistrationSnapshot? TryClaimParkingAutoRegistration(
        ParkingAutoRegistrationLease lease, string sessionKey, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lease.EnsureHeld();
        string? payload;
        using (var load = lease.Connection.CreateCommand())
        {
            load.CommandText = """
                SELECT payload FROM parking_auto_registrations
                WHERE registration_id = @id AND session_key = @sessionKey AND state = 'queued'
                  AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc <= @now);
                """;
            load.Parameters.AddWithValue("id", lease.RegistrationId);
            load.Parameters.AddWithValue("sessionKey", sessionKey);
            load.Parameters.AddWithValue("now", utcNow);
            payload = load.ExecuteScalar() as string;
        }
        // No queued row is due for this registration and session, so there is nothing to claim.
        if (payload is null) return null;

        // The snapshot is loaded separately by session key, so its fields are checked again
        // against the lease and the due time.
        var current = LoadParkingAutoRegistrationBySessionKey(sessionKey);
        if (current is null
            || current.RegistrationId != lease.RegistrationId
            || current.SessionKey != sessionKey
            || current.State != "queued"
            || TryParseUtc(current.NextAttemptAtUtc) is { } nextAttempt && nextAttempt > utcNow)
        {
            return null;
        }

        // The caller's utcNow is used instead of the clock, so the stored timestamp matches the
        // time the due check used.
        var processing = current with
        {
            State = "processing",
            NextAttemptAtUtc = string.Empty,
            UpdatedAtUtc = utcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        using var update = lease.Connection.CreateCommand();
        update.CommandText = """
            UPDATE parking_auto_registrations
            SET state = 'processing', next_attempt_at_utc = NULL, payload = @payload, updated_at_utc = @now
            WHERE registration_id = @id AND session_key = @sessionKey AND state = 'queued' AND payload = @expected;
            """;
        update.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(
            JsonSerializer.Serialize(processing, SerializerOptions), GetCurrentEncryptionKey()));
        update.Parameters.AddWithValue("now", utcNow);
        update.Parameters.AddWithValue("id", lease.RegistrationId);
        update.Parameters.AddWithValue("sessionKey", sessionKey);
        // Comparing against the ciphertext read earlier is the concurrency guard, because any
        // rewrite re-encrypts the payload.
        update.Parameters.AddWithValue("expected", payload);
        return update.ExecuteNonQuery() == 1 ? processing : null;
    }

    /// <summary>
    /// Finds one processing registration whose updated_at_utc is older than the cutoff, or null. A
    /// claim stamps updated_at_utc, so a row that stayed processing past the cutoff shows up here.
    /// </summary>
    public ParkingAutoRegistrationSnapshot? LoadStaleProcessingParkingAutoRegistration(
        string registrationId, DateTime olderThanUtc)
        => QueryParkingAutoRegistrations(
            "WHERE registration_id = @id AND state = @state AND updated_at_utc < @olderThan LIMIT 1",
            command =>
            {
                command.Parameters.AddWithValue("id", registrationId);
                command.Parameters.AddWithValue("state", "processing");
                command.Parameters.AddWithValue("olderThan", olderThanUtc);
            }).FirstOrDefault();

    /// <summary>
    /// Reserves a ticket in the sending state for the lease's registration. In one transaction it
    /// finds the order of the processing registration, locks that order row and requires a
    /// parking-registration order that is still ordered or selling. It then inserts the ticket only
    /// if the registration is still processing for that order.
    /// </summary>
    public void InsertParkingAutoRegistrationTicket(
        ParkingAutoRegistrationLease lease, ParkingAutoRegistrationTicketSnapshot ticket)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(ticket);
        if (!string.Equals(lease.RegistrationId, ticket.RegistrationId, StringComparison.Ordinal)
            || ticket.SendState != "sending")
        {
            // A ticket for another registration, or one not in the sending state, is refused
            // before any database work.
            throw new InvalidOperationException("자동 주차등록 실행 잠금과 전송 원장이 일치하지 않습니다.");
        }
        var now = DateTime.UtcNow;
        var normalized = ticket with
        {
            CreatedAtUtc = string.IsNullOrWhiteSpace(ticket.CreatedAtUtc)
                ? now.ToString("O", CultureInfo.InvariantCulture)
                : ticket.CreatedAtUtc,
            UpdatedAtUtc = now.ToString("O", CultureInfo.InvariantCulture)
        };
        // The order row lock is held until commit. ValidateParkingOrderTerminalMutation locks the
        // same row, so it waits, then sees the new sending ticket and refuses to complete or
        // cancel the order.
        using var transaction = lease.Connection.BeginTransaction();
        string orderId;
        using (var load = lease.Connection.CreateCommand())
        {
            load.Transaction = transaction;
            load.CommandText = "SELECT order_id FROM parking_auto_registrations WHERE registration_id = @registrationId AND state = @processing;";
            load.Parameters.AddWithValue("registrationId", normalized.RegistrationId);
            load.Parameters.AddWithValue("processing", "processing");
            orderId = load.ExecuteScalar() as string
                ?? throw new ParkingAutoRegistrationConflictException("자동 주차등록이 더 이상 처리 중이 아니어서 전송 예약을 중단했습니다.");
        }
        using (var orderLock = lease.Connection.CreateCommand())
        {
            orderLock.Transaction = transaction;
            orderLock.CommandText = "SELECT status, order_kind FROM product_order_history_rows WHERE order_id = @orderId FOR UPDATE;";
            orderLock.Parameters.AddWithValue("orderId", orderId);
            using var reader = orderLock.ExecuteReader(CommandBehavior.Default);
            if (!reader.Read()
                || reader.GetString(1) != "parking-registration"
                || ProductConditionalSave.NormalizeOrderStatus(reader.GetString(0))
                    is not ("ordered" or "selling"))
            {
                throw new ParkingAutoRegistrationConflictException(
                    "주차등록 주문이 이미 완료·취소되었거나 확인되지 않아 전송 예약을 중단했습니다.");
            }
        }
        using var command = lease.Connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT ... SELECT inserts one row per matching registration row, so a registration that
        // left processing or changed order inserts nothing.
        command.CommandText = """
            INSERT INTO parking_auto_registration_tickets (ticket_id, registration_id, send_state, payload, created_at_utc, updated_at_utc)
            SELECT @ticketId, @registrationId, @sendState, @payload, @createdAtUtc, @updatedAtUtc
            FROM parking_auto_registrations
            WHERE registration_id = @registrationId AND order_id = @orderId AND state = @processing;
            """;
        command.Parameters.AddWithValue("ticketId", normalized.TicketId);
        command.Parameters.AddWithValue("registrationId", normalized.RegistrationId);
        command.Parameters.AddWithValue("orderId", orderId);
        command.Parameters.AddWithValue("processing", "processing");
        command.Parameters.AddWithValue("sendState", normalized.SendState);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(
            JsonSerializer.Serialize(normalized, SerializerOptions), GetCurrentEncryptionKey()));
        command.Parameters.AddWithValue("createdAtUtc", TryParseUtc(normalized.CreatedAtUtc) ?? now);
        command.Parameters.AddWithValue("updatedAtUtc", now);
        // Throwing leaves the transaction uncommitted, and disposing it rolls back the order lock
        // without writing a ticket.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new ParkingAutoRegistrationConflictException("자동 주차등록 상태가 변경되어 전송 예약을 중단했습니다.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Runs inside the caller's transaction before a product order is saved, and only when the new
    /// status is completed or canceled. It allows the change when the order is not a
    /// parking-registration order, is already in the target status, or the parking tables do not
    /// exist. It throws when a processing registration for the order has a ticket still sending.
    /// </summary>
    private static void ValidateParkingOrderTerminalMutation(
        NpgsqlConnection connection, NpgsqlTransaction transaction,
        ProductOrderRecordSnapshot normalized)
    {
        var targetStatus = ProductConditionalSave.NormalizeOrderStatus(normalized.Status);
        if (targetStatus is not ("completed" or "canceled"))
        {
            return;
        }
        using var lockOrder = connection.CreateCommand();
        lockOrder.Transaction = transaction;
        lockOrder.CommandText = """
            SELECT status FROM product_order_history_rows
            WHERE order_id = @orderId AND order_kind = @parkingKind
            FOR UPDATE;
            """;
        lockOrder.Parameters.AddWithValue("orderId", normalized.OrderId);
        lockOrder.Parameters.AddWithValue("parkingKind", "parking-registration");
        // FOR UPDATE holds the order row until the caller's transaction ends, so
        // InsertParkingAutoRegistrationTicket cannot add a ticket between this check and the
        // status change.
        if (lockOrder.ExecuteScalar() is not string currentStatus
            || string.Equals(ProductConditionalSave.NormalizeOrderStatus(currentStatus), targetStatus, StringComparison.Ordinal))
        {
            return;
        }
        using var tableProbe = connection.CreateCommand();
        tableProbe.Transaction = transaction;
        // to_regclass returns NULL for a missing table instead of raising an error. An error would
        // abort the caller's PostgreSQL transaction.
        tableProbe.CommandText = "SELECT to_regclass('parking_auto_registrations') IS NOT NULL AND to_regclass('parking_auto_registration_tickets') IS NOT NULL;";
        if (tableProbe.ExecuteScalar() is not true)
        {
            return;
        }
        using var existingClaim = connection.CreateCommand();
        existingClaim.Transaction = transaction;
        existingClaim.CommandText = """
            SELECT EXISTS (
                SELECT 1
                FROM parking_auto_registration_tickets AS ticket
                JOIN parking_auto_registrations AS registration
                  ON registration.registration_id = ticket.registration_id
                WHERE registration.order_id = @orderId
                  AND registration.state = @processing AND ticket.send_state = @sending
            );
            """;
        existingClaim.Parameters.AddWithValue("orderId", normalized.OrderId);
        existingClaim.Parameters.AddWithValue("processing", "processing");
        existingClaim.Parameters.AddWithValue("sending", "sending");
        if (existingClaim.ExecuteScalar() is true)
        {
            throw new ParkingAutoRegistrationConflictException("이 주차등록의 할인권을 전송 중이어서 완료·취소할 수 없습니다. 지급 결과를 확인한 뒤 다시 시도해 주세요.");
        }
    }

    /// <summary>
    /// Same existence test as the terminal-status check, but on its own connection with no lock.
    /// The answer can change as soon as it returns.
    /// </summary>
    public bool HasSendingParkingAutoRegistrationTicketForOrder(string orderId)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        EnsureParkingAutoRegistrationSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1
                FROM parking_auto_registration_tickets AS ticket
                JOIN parking_auto_registrations AS registration
                  ON registration.registration_id = ticket.registration_id
                WHERE registration.order_id = @orderId
                  AND registration.state = @processing AND ticket.send_state = @sending
            );
            """;
        command.Parameters.AddWithValue("orderId", orderId);
        command.Parameters.AddWithValue("processing", "processing");
        command.Parameters.AddWithValue("sending", "sending");
        return command.ExecuteScalar() is true;
    }

    /// <summary>
    /// Loads the whole ledger for all members, outside a transaction.
    /// </summary>
    public ProductMileageLedgerSnapshot LoadProductMileageLedger()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        return ReadProductMileageLedger(connection, null, GetCurrentEncryptionKey());
    }

    /// <summary>
    /// Reads the ledger document with empty grants and payments arrays as the default and validates
    /// it. With a memberId, the trimmed id is passed to the reader only once the rows migration
    /// marker exists, and the result is filtered to that member.
    /// </summary>
    private static ProductMileageLedgerSnapshot ReadProductMileageLedger(
        NpgsqlConnection connection, NpgsqlTransaction? transaction, string key,
        string? memberId = null)
    {
        var rowsMigrated = memberId is not null
            && HasRewardHistoryMeta(connection, transaction, "productMileage.ledger.v1.rows.v2");
        var document = ReadRewardHistoryDocument(
            connection, transaction, key, ProductMileageLedgerMetaKey, "product-mileage",
            new JsonObject { ["grants"] = new JsonArray(), ["payments"] = new JsonArray() },
            ["grants", "payments"], null, rowsMigrated ? memberId!.Trim() : null, false, null, rowsMigrated);
        var snapshot = JsonSerializer.Deserialize<ProductMileageLedgerSnapshot>(document, SerializerOptions)
            ?? throw new InvalidDataException("상품마일리지 원장이 손상되었습니다.");
        // Each grant needs an id and a remaining amount from zero to its original amount, so
        // remaining 50 of original 30 is rejected. Each payment needs an id and a nonzero amount.
        // Grant ids must be unique exactly, and payment ids must be unique ignoring case.
        if (snapshot.Grants is null || snapshot.Payments is null
            || snapshot.Grants.Any(grant => grant.RemainingAmount < 0 || grant.RemainingAmount > grant.OriginalAmount
                || string.IsNullOrWhiteSpace(grant.GrantId))
            || snapshot.Payments.Any(payment => payment.Amount == 0
                || string.IsNullOrWhiteSpace(payment.PaymentLogId))
            || snapshot.Grants.Select(grant => grant.GrantId).Distinct(StringComparer.Ordinal).Count() != snapshot.Grants.Count
            || snapshot.Payments.Select(payment => payment.PaymentLogId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Payments.Count)
        {
            throw new InvalidDataException("상품마일리지 원장 잔액 또는 거래 번호가 손상되었습니다.");
        }
        if (memberId is not null)
        {
            // Counts rows before filtering, so an unmigrated ledger with 3 grants and 2 payments
            // adds 5 even when the member owns only one.
            _productMileageFinancialRowsRead.Value += snapshot.Grants.Count + snapshot.Payments.Count;
            if (rowsMigrated)
            {
                // After migration the reader was given the member, so any row from another member
                // means the stored data is inconsistent.
                if (snapshot.Grants.Any(grant => !SameProductMileageMember(grant.MemberId, memberId))
                    || snapshot.Payments.Any(payment => !SameProductMileageMember(payment.MemberId, memberId)))
                {
                    throw new InvalidDataException("상품마일리지 원장의 회원이 일치하지 않습니다.");
                }
            }
            return new ProductMileageLedgerSnapshot(
                snapshot.Grants.Where(grant => SameProductMileageMember(grant.MemberId, memberId)).ToArray(),
                snapshot.Payments.Where(payment => SameProductMileageMember(payment.MemberId, memberId)).ToArray());
        }
        return snapshot;
    }

    /// <summary>
    /// Without a memberId the whole document is written. With one, the member-scoped writer is used
    /// with an empty grants and payments template.
    /// </summary>
    private static void WriteProductMileageLedger(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        ProductMileageLedgerSnapshot ledger, string? memberId = null)
    {
        var node = JsonSerializer.SerializeToNode(ledger, SerializerOptions)!.AsObject();
        if (memberId is null)
        {
            WriteRewardHistoryDocument(connection, transaction, key, ProductMileageLedgerMetaKey,
                "product-mileage", node, new JsonObject(), ["grants", "payments"]);
            return;
        }
        WriteRewardHistoryMemberDocument(connection, transaction, key, ProductMileageLedgerMetaKey,
            "product-mileage", node, new JsonObject
            {
                ["grants"] = new JsonArray(),
                ["payments"] = new JsonArray()
            }, ["grants", "payments"], memberId);
    }

    /// <summary>
    /// Builds a deterministic id: "pm", the kind, then the first 48 lowercase hex digits (24 bytes)
    /// of the SHA-256 hash of identity. Kind "g" gives a 51-character id, and the same inputs
    /// always give the same id.
    /// </summary>
    private static string ProductMileageLogId(string kind, string identity)
        => "pm" + kind
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..48].ToLowerInvariant();

    /// <summary>
    /// Sums the remaining amounts of grants whose MemberId equals memberId exactly, with no
    /// trimming or case folding. The sum is done as long and cast with checked, so a total above
    /// int.MaxValue throws OverflowException.
    /// </summary>
    private static int ProductMileageBalance(ProductMileageLedgerSnapshot ledger, string memberId)
        => checked((int)ledger.Grants.Where(grant => grant.MemberId == memberId).Sum(grant => (long)grant.RemainingAmount));

    /// <summary>
    /// Trims both ids and ignores case, so " M01" and "m01" count as the same member.
    /// </summary>
    private static bool SameProductMileageMember(string first, string second)
        => string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
}
