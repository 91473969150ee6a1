/*
 * Stores tablet records, a staff password and attempt counters in PostgreSQL for ElbeDexStore.
 * Every public method reaches EnsureDranedorSchema before any other database work. That method
 * runs the table script until the schema version in meta matches. Methods that change data open a
 * transaction, take LockDranedor, re-read the current state, write, audit and commit. The revision
 * in dranedor_settings gives optimistic concurrency: creating or deleting a tablet, or saving the
 * layout, changes it. A SaveDranedorTablets call based on an older revision then fails with a 409.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private void EnsureDranedorSchema()
    {
        // Fast path: once the flag is set, no lock or database round trip is taken.
        if (_dranedorSchemaReady) return;
        lock (_dranedorSchemaGate)
        {
            // Checked again inside the lock, because another thread may have finished the setup
            // while this one was waiting.
            if (_dranedorSchemaReady) return;
            EnsureCreated();
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            // The lock is taken before the version is read, so the version check and the script
            // run under the same lock that the writing methods below take.
            LockDranedor(conn, tx);
            // Only this exact version string skips the script. A missing meta row or any other
            // value runs the whole script again. Its IF NOT EXISTS and ON CONFLICT DO NOTHING
            // clauses leave existing tables and rows in place.
            if (DranedorScalar(conn, tx, "SELECT meta_value FROM meta WHERE meta_key=@key;", ("key", "dranedor-schema-version")) is string version
                && version == "2026-11-01.1")
            {
                tx.Commit();
                _dranedorSchemaReady = true;
                return;
            }
            using var command = conn.CreateCommand();
            command.Transaction = tx;
            // dranedor_settings is held to the single row id=1 by its CHECK, and that row starts
            // with revision 'initial'. token_hash is UNIQUE but nullable, so any number of tablets
            // without a connected app can coexist.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS dranedor_settings (id integer PRIMARY KEY CHECK(id=1), revision text NOT NULL);
INSERT INTO dranedor_settings(id,revision) VALUES(1,'initial') ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS dranedor_tablets (tablet_id text PRIMARY KEY, payload text NOT NULL,
    token_hash text NULL UNIQUE, device_hash text NOT NULL, last_seen_at timestamptz NULL);
ALTER TABLE dranedor_tablets ADD COLUMN IF NOT EXISTS claimable_until timestamptz NULL;
ALTER TABLE dranedor_tablets ADD COLUMN IF NOT EXISTS app_mode text NOT NULL DEFAULT 'pay';
ALTER TABLE dranedor_tablets ADD COLUMN IF NOT EXISTS app_mode_at timestamptz NULL;
ALTER TABLE dranedor_tablets ADD COLUMN IF NOT EXISTS team_room_mode_authorized boolean NOT NULL DEFAULT false;
CREATE TABLE IF NOT EXISTS dranedor_team_payments (
    intent_id text PRIMARY KEY, entry_id text NOT NULL, ticket_no text NOT NULL,
    kind text NOT NULL, state text NOT NULL, amount integer NOT NULL CHECK(amount>0),
    hours integer NOT NULL CHECK(hours BETWEEN 0 AND 6), tablet_id text NOT NULL,
    created_at timestamptz NOT NULL, updated_at timestamptz NOT NULL, payload text NOT NULL);
CREATE INDEX IF NOT EXISTS dranedor_team_payments_ticket ON dranedor_team_payments(ticket_no);
CREATE INDEX IF NOT EXISTS dranedor_team_payments_state ON dranedor_team_payments(state);
CREATE TABLE IF NOT EXISTS dranedor_team_reservation_drafts (
    intent_id text PRIMARY KEY, created_at timestamptz NOT NULL, payload text NOT NULL);
CREATE TABLE IF NOT EXISTS dranedor_team_grants (
    intent_id text NOT NULL REFERENCES dranedor_team_payments(intent_id), owner_type text NOT NULL,
    owner_id text NOT NULL, coupon_id text NOT NULL, minutes integer NOT NULL CHECK(minutes>0),
    created_at timestamptz NOT NULL, PRIMARY KEY(intent_id,owner_type,owner_id));
CREATE TABLE IF NOT EXISTS dranedor_team_room_log (
    log_id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY, room_id text NOT NULL,
    created_at timestamptz NOT NULL, actor text NOT NULL, text text NOT NULL);
CREATE INDEX IF NOT EXISTS dranedor_team_room_log_room ON dranedor_team_room_log(room_id,created_at DESC);
ALTER TABLE dranedor_settings ADD COLUMN IF NOT EXISTS staff_password text NULL;
CREATE TABLE IF NOT EXISTS dranedor_attempts (attempt_key text PRIMARY KEY, started_at timestamptz NOT NULL,
    expires_at timestamptz NOT NULL, attempts integer NOT NULL);
CREATE TABLE IF NOT EXISTS dranedor_intents (intent_id text PRIMARY KEY,
    tablet_id text NOT NULL REFERENCES dranedor_tablets(tablet_id), client_request_id text NOT NULL,
    state text NOT NULL, expires_at timestamptz NOT NULL, terminal_id text NOT NULL UNIQUE,
    payload text NOT NULL, created_at timestamptz NOT NULL, cancel_state text NOT NULL DEFAULT '',
    UNIQUE(tablet_id,client_request_id));
ALTER TABLE dranedor_intents ADD COLUMN IF NOT EXISTS cancel_state text NOT NULL DEFAULT '';
CREATE TABLE IF NOT EXISTS dranedor_payment_sources (source_key text NOT NULL,
    intent_id text NOT NULL REFERENCES dranedor_intents(intent_id), PRIMARY KEY(source_key,intent_id));
CREATE INDEX IF NOT EXISTS dranedor_payment_sources_intent ON dranedor_payment_sources(intent_id);
CREATE TABLE IF NOT EXISTS dranedor_reservations (source_key text PRIMARY KEY,
    intent_id text NOT NULL REFERENCES dranedor_intents(intent_id));
CREATE INDEX IF NOT EXISTS dranedor_reservations_intent ON dranedor_reservations(intent_id);
CREATE TABLE IF NOT EXISTS dranedor_audit (audit_id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    created_at timestamptz NOT NULL, kind text NOT NULL, payload text NOT NULL);
CREATE TABLE IF NOT EXISTS dranedor_staff_requests (request_id text PRIMARY KEY,
    tablet_id text NOT NULL REFERENCES dranedor_tablets(tablet_id), state text NOT NULL,
    created_at timestamptz NOT NULL, payload text NOT NULL);
""";
            command.ExecuteNonQuery();
            // The version is written in the same transaction as the script, so a failed commit
            // leaves neither the tables nor the version behind.
            UpsertMeta(conn, tx, "dranedor-schema-version", "2026-11-01.1");
            tx.Commit();
            // The flag is set only after the commit succeeds, so a failure leaves it false and the
            // next call tries again.
            _dranedorSchemaReady = true;
        }
    }

    public (string Revision, IReadOnlyList<DranedorTablet> Tablets) LoadDranedorTablets()
    {
        EnsureDranedorSchema();
        using var conn = OpenConnection();
        // RepeatableRead makes every query ReadDranedorTablets issues see one snapshot, so the
        // revision returned matches the tablet list returned.
        using var tx = conn.BeginTransaction(IsolationLevel.RepeatableRead);
        var result = ReadDranedorTablets(conn, tx);
        tx.Commit();
        return result;
    }

    public (string Revision, IReadOnlyList<DranedorTablet> Tablets) SaveDranedorTablets(
        string revision,
        IReadOnlyList<DranedorTablet> tablets,
        string actor,
        IReadOnlyList<string> validSeatNumbers)
    {
        EnsureDranedorSchema();
        // Tablet ids must be unique by ordinal comparison. The limit of 100 matches the capacity
        // check in CreateDranedorTablet. A null list is rejected before any database work.
        if (tablets is null || tablets.Count > 100 || tablets.Select(t => t.TabletId).Distinct(StringComparer.Ordinal).Count() != tablets.Count)
            throw InvalidDranedor("invalid-tablets", "태블릿 목록을 확인해 주세요.", 400);
        // Seat numbers are matched without regard to case, both here and in the duplicate check
        // below.
        var validSeats = validSeatNumbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var tablet in tablets)
        {
            // The return values are discarded here, so TabletId and Name are stored exactly as the
            // caller sent them. This differs from CreateDranedorTablet, which stores the value
            // Identifier returns.
            DranedorPolicy.Identifier(tablet.TabletId, 80);
            DranedorPolicy.Identifier(tablet.Name, 80);
            // A color must be '#' plus six hex digits: "#1A2b3C" passes, and "#12345" fails on
            // length. Pins must be both set or both null, each finite and at most 100000 in
            // magnitude. Seats must be distinct and each one present in validSeatNumbers.
            if (tablet.Color is not { Length: 7 } color || color[0] != '#' || !color[1..].All(char.IsAsciiHexDigit)
                || tablet.SeatNumbers is null || tablet.SeatNumbers.Count > DranedorPolicy.MaxSeats
                || tablet.SeatNumbers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != tablet.SeatNumbers.Count
                || tablet.SeatNumbers.Any(s => !validSeats.Contains(s))
                || tablet.PinX.HasValue != tablet.PinY.HasValue
                || tablet.PinX is { } x && (!double.IsFinite(x) || Math.Abs(x) > 100000)
                || tablet.PinY is { } y && (!double.IsFinite(y) || Math.Abs(y) > 100000))
            {
                throw InvalidDranedor("invalid-layout", "좌석 범위와 설치 위치를 확인해 주세요.", 400);
            }
        }
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        LockDranedor(conn, tx);
        var current = ReadDranedorTablets(conn, tx);
        // This is optimistic concurrency. A caller holding an older revision gets a 409 and must
        // reload. It is checked under LockDranedor, so two saves cannot both pass.
        if (revision != current.Revision)
            throw InvalidDranedor("settings-conflict", "다른 카운터에서 설정이 변경되었습니다. 다시 불러와 주세요.", 409);
        // A save may only edit tablets that already exist. Adding or removing tablets goes through
        // CreateDranedorTablet and DeleteDranedorTablet, which change the revision that is checked
        // above.
        if (!tablets.Select(t => t.TabletId).ToHashSet(StringComparer.Ordinal)
                .SetEquals(current.Tablets.Select(t => t.TabletId)))
        {
            throw InvalidDranedor("registration-changed", "등록된 태블릿 목록이 변경되었습니다. 다시 불러와 주세요.", 409);
        }
        // The connection and claim fields are reset before protecting the payload, so whatever
        // values the caller sent for them are never written into the stored payload.
        foreach (var t in tablets)
        {
            using var command = DranedorCommand(conn, tx, "UPDATE dranedor_tablets SET payload=@payload WHERE tablet_id=@id;",
                ("payload", ProtectDranedor(t with { IsRegistered = false, LastSeenAtUtc = null, IsOnline = false, ClaimableUntilUtc = null })), ("id", t.TabletId));
            command.ExecuteNonQuery();
        }
        ChangeDranedorRevision(conn, tx);
        AuditDranedor(conn, tx, "settings-saved", new { actor, tabletIds = tablets.Select(t => t.TabletId).ToArray() }, DateTime.UtcNow);
        // The list is re-read inside the transaction, so the caller gets the new revision to use
        // for its next save.
        var saved = ReadDranedorTablets(conn, tx);
        tx.Commit();
        return saved;
    }

    /// <summary>
    /// Counts attempts in a fixed window per hashed scope and key, and returns false once the count
    /// goes over max. Expired rows are deleted first, so the next insert starts a fresh window. On
    /// conflict only attempts is incremented, so started_at and expires_at stay put and the window
    /// does not slide. Refused calls still increment the count. With max=5, the sixth call inside
    /// the window returns false.
    /// </summary>
    public bool TakeDranedorAttempt(string scope, string key, int max, TimeSpan window, DateTime now)
    {
        EnsureDranedorSchema();
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using (var cleanup = DranedorCommand(conn, tx, "DELETE FROM dranedor_attempts WHERE expires_at<@now;", ("now", now)))
            cleanup.ExecuteNonQuery();
        using var command = DranedorCommand(conn, tx, """
INSERT INTO dranedor_attempts(attempt_key,started_at,expires_at,attempts) VALUES(@key,@now,@expires,1)
ON CONFLICT(attempt_key) DO UPDATE SET attempts=dranedor_attempts.attempts+1 RETURNING attempts;
""", ("key", DranedorPolicy.Hash(scope + ":" + key)), ("now", now), ("expires", now + window));
        var count = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        tx.Commit();
        return count <= max;
    }

    /// <summary>
    /// The random 16-byte salt and the PBKDF2 hash are computed before the connection is opened, so
    /// that cost is not paid while LockDranedor is held. The stamp is regenerated through
    /// DranedorPolicy.Token() on every save.
    /// </summary>
    public void SaveDranedorStaffPassword(string password, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        if (!DranedorPolicy.IsStaffPassword(password))
            throw InvalidDranedor("invalid-staff-password", "관리용 비밀번호는 숫자 6~8자리로 정해 주세요.", 400);
        var salt = RandomNumberGenerator.GetBytes(16);
        var record = new DranedorStaffPasswordRecord(
            Convert.ToBase64String(salt), Convert.ToBase64String(HashDranedorStaffPassword(password, salt, DranedorStaffPasswordIterations)),
            DranedorStaffPasswordIterations, DranedorPolicy.Token(), now);
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        LockDranedor(conn, tx);
        // Single-row update of id=1. The row is inserted by the schema script, so it exists once
        // EnsureDranedorSchema has run.
        using (var command = DranedorCommand(conn, tx, "UPDATE dranedor_settings SET staff_password=@value WHERE id=1;",
                   ("value", ProtectDranedor(record))))
        {
            command.ExecuteNonQuery();
        }
        AuditDranedor(conn, tx, "staff-password-changed", new { actor }, now);
        tx.Commit();
    }

    public bool IsDranedorStaffPasswordConfigured() => ReadDranedorStaffPassword() is not null;

    /// <summary>
    /// Returns one of three results. (false, null) means no password is configured. (true, null)
    /// means the input is malformed or wrong; malformed input is rejected before any hashing.
    /// (true, stamp) means the input matched. The hash is derived with the iteration count stored
    /// in the record, not the current constant. FixedTimeEquals takes the same time wherever the
    /// bytes differ.
    /// </summary>
    public (bool Configured, string? Stamp) VerifyDranedorStaffPassword(string? password)
    {
        var record = ReadDranedorStaffPassword();
        if (record is null) return (false, null);
        if (!DranedorPolicy.IsStaffPassword(password)) return (true, null);
        var expected = HashDranedorStaffPassword(password!, Convert.FromBase64String(record.Salt), record.Iterations);
        return (true, CryptographicOperations.FixedTimeEquals(expected, Convert.FromBase64String(record.Hash)) ? record.Stamp : null);
    }

    public string? LoadDranedorStaffPasswordStamp() => ReadDranedorStaffPassword()?.Stamp;

    private DranedorStaffPasswordRecord? ReadDranedorStaffPassword()
    {
        EnsureDranedorSchema();
        using var conn = OpenConnection();
        // Reads the single settings row without a transaction. A NULL staff_password comes back as
        // something other than a string, which means no password is configured.
        if (DranedorScalar(conn, null, "SELECT staff_password FROM dranedor_settings WHERE id=1;") is not string protectedValue) return null;
        var record = UnprotectDranedor<DranedorStaffPasswordRecord>(protectedValue);
        // An iteration count outside 10000 to 1000000 is reported as damaged state (409), and
        // PBKDF2 is never run with that count.
        if (record.Iterations is < 10000 or > 1000000)
            throw InvalidDranedor("state-damaged", "보조결제 저장 정보를 확인할 수 없습니다.", 409);
        return record;
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 and a 32-byte output. The stored Hash is compared byte for byte
    /// against this output.
    /// </summary>
    private static byte[] HashDranedorStaffPassword(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

    public int CountDranedorAttempts(string scope, string key, DateTime now)
    {
        EnsureDranedorSchema();
        using var conn = OpenConnection();
        // A read only: unlike TakeDranedorAttempt, it neither increments the counter nor deletes
        // expired rows.
        var value = DranedorScalar(conn, null, "SELECT attempts FROM dranedor_attempts WHERE attempt_key=@key AND expires_at>=@now;",
            ("key", DranedorPolicy.Hash(scope + ":" + key)), ("now", now));
        // The expires_at>=@now filter makes an expired row count as 0 even before the next
        // TakeDranedorAttempt deletes it.
        return value is null or DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public string CreateDranedorTablet(string name, string color, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        // The normalized value that Identifier returns is what gets stored.
        name = DranedorPolicy.Identifier(name, 80);
        if (color is not { Length: 7 } || color[0] != '#' || !color[1..].All(char.IsAsciiHexDigit))
            throw InvalidDranedor("invalid-color", "태블릿 색상을 확인해 주세요.", 400);
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        LockDranedor(conn, tx);
        // The capacity is counted under LockDranedor, so concurrent creates cannot go past 100
        // tablets.
        if (ReadDranedorTablets(conn, tx).Tablets.Count >= 100)
            throw InvalidDranedor("tablet-capacity", "추가할 수 있는 태블릿 수를 넘었습니다.", 409);
        // The "N" format gives 32 hex characters with no hyphens, which fits the 80-character
        // identifier limit used elsewhere.
        var id = Guid.NewGuid().ToString("N");
        // A new tablet has no seats, is not registered and starts in app mode "pay". device_hash
        // is '' because the column is NOT NULL. claimable_until is set to now plus ClaimWindow, so
        // a new tablet can be claimed straight away without calling OpenDranedorTabletClaim.
        using (var command = DranedorCommand(conn, tx,
            "INSERT INTO dranedor_tablets(tablet_id,payload,device_hash,claimable_until) VALUES(@id,@payload,'',@until);",
            ("id", id), ("payload", ProtectDranedor(new DranedorTablet(id, name, color, Array.Empty<string>(), null, null, false, null, false, null, "pay", null, false))),
            ("until", now + DranedorPolicy.ClaimWindow)))
        {
            command.ExecuteNonQuery();
        }
        // Creating a tablet changes the revision, so a concurrent SaveDranedorTablets based on the
        // old list fails with a conflict.
        ChangeDranedorRevision(conn, tx);
        AuditDranedor(conn, tx, "tablet-created", new { actor, tabletId = id }, now);
        tx.Commit();
        return id;
    }

    public void OpenDranedorTabletClaim(string id, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        DranedorPolicy.Identifier(id, 80);
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        LockDranedor(conn, tx);
        // Reopens the claim window only while token_hash is NULL, meaning no app is connected. The
        // revision is not changed here, so a pending layout save is not invalidated by opening a
        // claim.
        using (var command = DranedorCommand(conn, tx,
            "UPDATE dranedor_tablets SET claimable_until=@until WHERE tablet_id=@id AND token_hash IS NULL;",
            ("until", now + DranedorPolicy.ClaimWindow), ("id", id)))
        {
            if (command.ExecuteNonQuery() != 1)
            {
                // Zero rows updated has two causes. A second query tells them apart: the row is
                // absent (404) or the row has a token (409).
                throw DranedorScalar(conn, tx, "SELECT 1 FROM dranedor_tablets WHERE tablet_id=@id;", ("id", id)) is null
                    ? InvalidDranedor("tablet-missing", "태블릿을 찾을 수 없습니다.", 404)
                    : InvalidDranedor("tablet-connected", "이미 앱이 연결된 태블릿입니다. 먼저 앱 연결을 해제해 주세요.", 409);
            }
        }
        AuditDranedor(conn, tx, "tablet-claim-opened", new { actor, tabletId = id }, now);
        tx.Commit();
    }

    public void DeleteDranedorTablet(string id, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        DranedorPolicy.Identifier(id, 80);
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        LockDranedor(conn, tx);
        // Deletion requires the tablet to exist (404 otherwise) and to have no token_hash (409
        // otherwise). This is the same rule OpenDranedorTabletClaim applies.
        using (var exists = DranedorCommand(conn, tx, "SELECT token_hash FROM dranedor_tablets WHERE tablet_id=@id;", ("id", id)))
        using (var reader = exists.ExecuteReader())
        {
            if (!reader.Read()) throw InvalidDranedor("tablet-missing", "태블릿을 찾을 수 없습니다.", 404);
            if (!reader.IsDBNull(0)) throw InvalidDranedor("tablet-connected", "앱이 연결된 태블릿은 먼저 앱 연결을 해제해 주세요.", 409);
        }
        // A tablet that is referenced by any intent or staff request cannot be deleted. Those
        // tables have foreign keys to dranedor_tablets.
        if (DranedorScalar(conn, tx, "SELECT 1 WHERE EXISTS(SELECT 1 FROM dranedor_intents WHERE tablet_id=@id)\r\n    OR EXISTS(SELECT 1 FROM dranedor_staff_requests WHERE tablet_id=@id);",
                ("id", id)) is not null)
        {
            throw InvalidDranedor("tablet-in-use", "결제 기록이 있는 태블릿은 지울 수 없습니다. 연결 해제만 할 수 있습니다.", 409);
        }
        using (var command = DranedorCommand(conn, tx, "DELETE FROM dranedor_tablets WHERE tablet_id=@id;", ("id", id))) command.ExecuteNonQuery();
        // Changing the revision makes a SaveDranedorTablets based on the old list fail with a
        // conflict, instead of failing on the tablet-id set check.
        ChangeDranedorRevision(conn, tx);
        AuditDranedor(conn, tx, "tablet-deleted", new { actor, tabletId = id }, now);
        tx.Commit();
    }

    /// <summary>
    /// Claimable holds only when the tablet is unregistered and ClaimableUntilUtc is after now. A
    /// null ClaimableUntilUtc makes the lifted comparison false, so such a tablet is shown as not
    /// claimable. The list is read through LoadDranedorTablets in its own transaction.
    /// </summary>
    public IReadOnlyList<DranedorEnrollmentTabletView> LoadDranedorEnrollmentTablets(DateTime now)
        => LoadDranedorTablets().Tablets.Select(t => new DranedorEnrollmentTabletView(
            t.TabletId, t.Name, t.Color, t.SeatNumbers.Count, t.IsRegistered,
            !t.IsRegistered && t.ClaimableUntilUtc > now)).ToArray();
}
