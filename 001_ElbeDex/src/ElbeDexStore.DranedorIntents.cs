/*
 * Handles tablet pairing (claim, token lookup, revoke) and the payment-intent lifecycle (create,
 * read, start, mark for review, abandon) against PostgreSQL tables. Every method except
 * FindDranedorTablet opens a transaction, calls LockDranedor before reading, writes its rows,
 * records an audit entry through AuditDranedor and then commits. A thrown InvalidDranedor leaves
 * the transaction uncommitted, so Npgsql rolls it back on dispose. Tablet tokens are stored only
 * as hashes, and records are stored through ProtectDranedor and read back through
 * UnprotectDranedor. Intents move from "prepared" to "processing", and then to "needs-review"; a
 * "prepared" intent can instead become "abandoned".
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Claiming is allowed in two cases. If the tablet already holds a token, the caller must
    /// present that same token, which lets a paired device re-claim. If it holds none, the
    /// counter's claim window (claimable_until) must still be in the future. Each enrollment nonce
    /// can be spent once, and the tablet ends up with a new token.
    /// </summary>
    public DranedorClaimResult ClaimDranedorTablet(string tabletId, DranedorEnrollmentClaimRequest request, DranedorEnrollmentClaims enrollment, DateTime now, string? currentDeviceToken = null)
    {
        EnsureDranedorSchema();
        DranedorPolicy.Identifier(tabletId, 80);
        DranedorPolicy.Identifier(request.DeviceId, MaxSeatShortTextLength);
        var deviceName = DranedorPolicy.Identifier(request.DeviceName, 80);
        var deviceHash = DranedorPolicy.Hash(request.DeviceId);
        // A malformed current token is treated exactly like no token, so it can never match a
        // stored hash.
        var currentTokenHash = DranedorPolicy.IsToken(currentDeviceToken) ? DranedorPolicy.Hash(currentDeviceToken!) : null;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        // FOR UPDATE keeps the tablet row locked until commit, so two devices cannot both pass
        // these checks for the same tablet.
        using (var lookup = DranedorCommand(connection, transaction, "SELECT token_hash,claimable_until FROM dranedor_tablets WHERE tablet_id=@id FOR UPDATE;", ("id", tabletId)))
        using (var reader = lookup.ExecuteReader())
        {
            if (!reader.Read()) throw InvalidDranedor("tablet-missing", "카운터에서 지운 태블릿입니다. 목록을 다시 불러와 주세요.", 404);
            if (!reader.IsDBNull(0))
            {
                // The stored and presented hex hashes are decoded and compared as bytes in fixed
                // time. A missing or different token means the tablet belongs to another device.
                if (currentTokenHash is null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(reader.GetString(0)), Convert.FromHexString(currentTokenHash))) throw InvalidDranedor("tablet-occupied", "이미 다른 기기가 연결된 태블릿입니다. 카운터에서 연결을 해제한 뒤 다시 골라 주세요.", 409);
            }
            else if (reader.IsDBNull(1) || reader.GetDateTime(1) <= now) throw InvalidDranedor("tablet-not-open", "카운터에서 이 태블릿의 [연결 받기]를 누른 뒤 30분 안에 골라 주세요.", 409);
        }
        // Stops one device token from being bound to two tablets at once.
        if (currentTokenHash is not null && DranedorScalar(connection, transaction, "SELECT 1 FROM dranedor_tablets WHERE token_hash=@token AND tablet_id<>@id;", ("token", currentTokenHash), ("id", tabletId)) is not null) throw InvalidDranedor("device-in-use", "이 기기는 다른 태블릿으로 연결돼 있습니다. 카운터에서 그 태블릿의 앱 연결을 해제한 뒤 골라 주세요.", 409);
        // The prefixed nonce hash is the ticket key, kept until 10 minutes after the enrollment
        // expires. ON CONFLICT DO NOTHING affects 0 rows when the key already exists, so a second
        // claim with the same login fails with 401.
        using (var ticket = DranedorCommand(connection, transaction, "INSERT INTO dranedor_attempts(attempt_key,started_at,expires_at,attempts) VALUES(@key,@now,@expires,1) ON CONFLICT DO NOTHING;", ("key", DranedorPolicy.Hash("enrollment-ticket:" + enrollment.Nonce)), ("now", now), ("expires", enrollment.ExpiresAtUtc.AddMinutes(10))))
            if (ticket.ExecuteNonQuery() != 1) throw InvalidDranedor("ticket-used", "이미 연결에 쓴 로그인입니다. 중앙 계정으로 다시 로그인해 주세요.", 401);
        // A well-formed token proposed by the client is adopted; otherwise a fresh one is
        // generated. Either way it is checked for uniqueness next, because token_hash identifies
        // the tablet in FindDranedorTablet.
        var token = DranedorPolicy.IsToken(request.ProposedToken) ? request.ProposedToken! : DranedorPolicy.Token();
        if (DranedorScalar(connection, transaction, "SELECT 1 FROM dranedor_tablets WHERE token_hash=@hash;", ("hash", DranedorPolicy.Hash(token))) is not null) throw InvalidDranedor("token-reused", "새 연결 정보를 만들지 못했습니다. 다시 골라 주세요.", 409);
        // Clearing claimable_until closes the window, so only the token holder can claim again.
        // The mode resets to 'pay' with team-room authorization off. GREATEST keeps app_mode_at
        // strictly increasing: if the stored value is 10:00:00.000000 and now is also
        // 10:00:00.000000, the result is 10:00:00.000001.
        using (var update = DranedorCommand(connection, transaction,
            "UPDATE dranedor_tablets SET token_hash=@hash,device_hash=@device,last_seen_at=@now,claimable_until=NULL,app_mode='pay',app_mode_at=GREATEST(@now,COALESCE(app_mode_at,@now)+interval '1 microsecond'),team_room_mode_authorized=false WHERE tablet_id=@id;",
            ("hash", DranedorPolicy.Hash(token)), ("device", deviceHash), ("now", now),
            ("id", tabletId)))
            update.ExecuteNonQuery();
        AuditDranedor(connection, transaction, "tablet-claimed", new { actor = enrollment.Actor, tabletId, deviceName, mode = "central-account" }, now);
        transaction.Commit();
        // The raw token leaves the store only here; the database keeps just its hash.
        return new DranedorClaimResult(tabletId, token);
    }

    /// <summary>
    /// Returns null when the token is malformed or matches no tablet. A match also records a
    /// heartbeat: the UPDATE stamps last_seen_at and returns the live columns in one statement,
    /// with no lock or explicit transaction.
    /// </summary>
    public DranedorTablet? FindDranedorTablet(string token, DateTime now)
    {
        if (!DranedorPolicy.IsToken(token)) return null;
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var update = DranedorCommand(connection, null, "UPDATE dranedor_tablets SET last_seen_at=@now WHERE token_hash=@hash RETURNING payload,app_mode,app_mode_at,team_room_mode_authorized;", ("now", now), ("hash", DranedorPolicy.Hash(token)));
        using var reader = update.ExecuteReader();
        if (!reader.Read()) return null;
        // The protected payload supplies the tablet's base fields, and the live columns from the
        // RETURNING row overwrite the mode fields.
        return UnprotectDranedor<DranedorTablet>(reader.GetString(0)) with
        {
            IsRegistered = true,
            LastSeenAtUtc = now,
            IsOnline = true,
            AppMode = reader.GetString(1),
            AppModeAtUtc = reader.IsDBNull(2) ? null : reader.GetDateTime(2),
            TeamRoomModeAuthorized = reader.GetBoolean(3)
        };
    }

    /// <summary>
    /// Clearing token_hash means the old token no longer matches in FindDranedorTablet. An unknown
    /// id affects 0 rows and throws 404, discarding the transaction.
    /// </summary>
    public void RevokeDranedorTablet(string id, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        // Uses the same GREATEST bump as a claim, so app_mode_at still moves forward even when now
        // is not later than the stored time.
        using (var delete = DranedorCommand(connection, transaction, "UPDATE dranedor_tablets SET token_hash=NULL,claimable_until=NULL,app_mode='pay',app_mode_at=GREATEST(@now,COALESCE(app_mode_at,@now)+interval '1 microsecond'),team_room_mode_authorized=false WHERE tablet_id=@id;", ("id", id), ("now", now)))
            if (delete.ExecuteNonQuery() != 1) throw InvalidDranedor("tablet-missing", "태블릿을 찾을 수 없습니다.", 404);
        AuditDranedor(connection, transaction, "tablet-revoked", new { actor, tabletId = id }, now);
        transaction.Commit();
    }

    public DranedorIntentRecord CreateDranedorIntent(DranedorIntentRecord candidate, DateTime now, TeamRoomQueueEntrySnapshot? teamQueueDraft = null)
    {
        EnsureDranedorSchema();
        // The rules are: status "prepared", a positive amount, 1 to 101 sources whose positive
        // amounts sum to the total (3000 + 2000 for 5000), and only "kiosk-package:" kinds unless
        // it is a team intent. At most one kind may contain "package-split", source keys must be
        // distinct, and the terminal id must be 1 to 20 ASCII letters or digits.
        if (candidate.Status != "prepared" || candidate.Amount <= 0 || candidate.Sources is not { Count: >= 1 and <= 101 } || candidate.Sources.Sum(s => s.Amount) != candidate.Amount ||
            candidate.Sources.Any(s => s.Amount <= 0) ||
            (candidate.Sources.Any(s => !s.Kind.StartsWith("kiosk-package:", StringComparison.Ordinal)) && !IsDranedorTeamIntent(candidate)) ||
            candidate.Sources.Count(s => s.Kind.Contains("package-split", StringComparison.Ordinal)) > 1 || candidate.Sources.Select(s => s.SourceKey).Distinct(StringComparer.Ordinal).Count() != candidate.Sources.Count ||
            candidate.TerminalTransactionId.Length is < 1 or > 20 || !candidate.TerminalTransactionId.All(c => char.IsAsciiLetterOrDigit(c))) throw InvalidDranedor("invalid-intent", "결제 준비 정보를 확인해 주세요.");
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        // Expiry and stale release run before the duplicate lookup, so freed reservations are
        // available to this request.
        ExpireDranedorPrepared(connection, transaction, now);
        ReleaseStaleDranedorIntents(connection, transaction, now);
        // The pair (tablet, client request id) makes creation idempotent. A repeat with the same
        // seat, member, session, amount and sources gets the stored record back, while any
        // difference fails with 409. Sources are compared through their JSON serialization.
        using (var existing = DranedorCommand(connection, transaction, "SELECT payload FROM dranedor_intents WHERE tablet_id=@tablet AND client_request_id=@request;", ("tablet", candidate.TabletId), ("request", candidate.ClientRequestId)))
            if (existing.ExecuteScalar() is string protectedPayload)
            {
                var reusable = UnprotectDranedor<DranedorIntentRecord>(protectedPayload);
                if (reusable.SeatNumber != candidate.SeatNumber || reusable.MemberId != candidate.MemberId ||
                    reusable.SessionIdentity != candidate.SessionIdentity || reusable.Amount != candidate.Amount ||
                    JsonSerializer.Serialize(reusable.Sources, SerializerOptions) != JsonSerializer.Serialize(candidate.Sources, SerializerOptions))
                    throw InvalidDranedor("request-reused", "같은 결제 요청으로 다른 결제를 시작할 수 없습니다.", 409);
                // Committing here still saves the housekeeping done by the two calls above.
                transaction.Commit();
                return reusable;
            }
        ValidateDranedorSources(connection, transaction, candidate);
        using (var insert = DranedorCommand(connection, transaction,
            "INSERT INTO dranedor_intents(intent_id,tablet_id,client_request_id,state,expires_at,terminal_id,payload,created_at)\r\nVALUES(@id,@tablet,@request,@state,@expires,@terminal,@payload,@now);",
            ("id", candidate.IntentId), ("tablet", candidate.TabletId), ("request", candidate.ClientRequestId), ("state", candidate.Status), ("expires", candidate.ExpiresAtUtc), ("terminal", candidate.TerminalTransactionId), ("payload", ProtectDranedor(candidate)), ("now", now)))
            insert.ExecuteNonQuery();
        // Claims every source key, plus the voucher code of any source that has one, under this
        // intent.
        foreach (var key in candidate.Sources.Select(s => s.SourceKey).Concat(candidate.Sources.Where(s => s.VoucherCode is not null).Select(s => s.VoucherCode!)))
            using (var claim = DranedorCommand(connection, transaction, "INSERT INTO dranedor_payment_sources(source_key,intent_id) VALUES(@key,@id);", ("key", key), ("id", candidate.IntentId))) claim.ExecuteNonQuery();
        // A key already held by another intent inserts 0 rows and throws 409, which discards the
        // whole transaction including the intent row.
        foreach (var key in DranedorReservationKeys(candidate))
            using (var reservation = DranedorCommand(connection, transaction, "INSERT INTO dranedor_reservations(source_key,intent_id) VALUES(@key,@id) ON CONFLICT DO NOTHING;", ("key", key), ("id", candidate.IntentId)))
                if (reservation.ExecuteNonQuery() != 1) throw InvalidDranedor("payment-reserved", "다른 단말에서 결제를 진행 중입니다.", 409);
        if (IsDranedorTeamIntent(candidate))
        {
            // Team intents are built from their first source. An existing queue entry supplies its
            // id and ticket number, and a new one gets empty strings. The payment kind is Kind
            // from its sixth character on.
            var source = candidate.Sources[0];
            var plan = source.TeamRoom!;
            WriteDranedorTeamPayment(connection, transaction, new(candidate.IntentId,
                plan.ExistingEntry ? plan.Entry.EntryId : "", plan.ExistingEntry ? plan.Entry.TicketNo : "",
                source.Kind[5..], "pending", candidate.Amount, plan.Hours, candidate.TabletId, now, now, "", null, 0, false));
            // The optional queue draft is stored protected, keyed by the intent id.
            if (teamQueueDraft is not null)
                using (var draft = DranedorCommand(connection, transaction, "INSERT INTO dranedor_team_reservation_drafts(intent_id,created_at,payload) VALUES(@id,@now,@payload);", ("id", candidate.IntentId), ("now", now), ("payload", ProtectDranedor(teamQueueDraft))))
                    draft.ExecuteNonQuery();
        }
        AuditDranedor(connection, transaction, "payment-prepared", new { intentId = candidate.IntentId, candidate.TabletId, candidate.Amount }, now);
        transaction.Commit();
        return candidate;
    }

    public DranedorIntentRecord GetDranedorIntent(string id, string tabletId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        // The first read runs before ReleaseStaleDranedorIntents, so a read that throws stops the
        // method before any release. The second read returns the state after the release, which
        // uses the server clock rather than a caller-supplied time.
        ReadDranedorIntent(connection, transaction, id, tabletId);
        ReleaseStaleDranedorIntents(connection, transaction, DateTime.UtcNow);
        var current = ReadDranedorIntent(connection, transaction, id, tabletId);
        transaction.Commit();
        return current;
    }

    public DranedorIntentRecord StartDranedorIntent(string id, string tabletId, DateTime now, string? providerId = null)
    {
        // Only null or one of the two named providers is accepted. Null falls back to "nice-nvcat"
        // with ProviderBound false.
        if (providerId is not (null or "nice-nvcat" or "nice-apppos")) throw InvalidDranedor("invalid-provider", "결제 단말 방식을 확인해 주세요.");
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var current = ReadDranedorIntent(connection, transaction, id, tabletId);
        if (current.Status != "prepared") throw InvalidDranedor("already-started", "이미 시작된 결제입니다. 다시 승인하지 마세요.", 409);
        // An intent whose ExpiresAtUtc equals now already counts as expired.
        if (current.ExpiresAtUtc <= now) throw InvalidDranedor("intent-expired", "결제 준비가 만료되었습니다. 다시 선택해 주세요.", 409);
        // Sources are checked again because they may have been taken or changed since the intent
        // was prepared.
        ValidateDranedorSources(connection, transaction, current);
        var started = current with { Status = "processing", ProviderId = providerId ?? "nice-nvcat", ProviderBound = providerId is not null };
        WriteDranedorIntent(connection, transaction, started);
        AuditDranedor(connection, transaction, "payment-started", new { intentId = current.IntentId, current.TabletId }, now);
        transaction.Commit();
        return started;
    }

    public DranedorIntentRecord MarkDranedorIntentUnknown(string id, string tabletId, string reason, DateTime now)
    {
        EnsureDranedorSchema();
        reason = DranedorPolicy.Identifier(reason, 80);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var current = ReadDranedorIntent(connection, transaction, id, tabletId);
        // A completed intent, or one already under review with approval evidence, is returned
        // unchanged. Repeating the call is therefore harmless and cannot downgrade it.
        if (current.Status == "completed") { transaction.Commit(); return current; }
        if (current.Status == "needs-review" && HasDranedorApprovalEvidence(current)) { transaction.Commit(); return current; }
        if (current.Status is not ("processing" or "needs-review")) throw InvalidDranedor("not-started", "결제가 시작되지 않았습니다.", 409);
        // A "needs-review" intent without approval evidence is written again, so its FailureCode
        // is replaced by the latest reason.
        var unknown = current with { Status = "needs-review", FailureCode = reason };
        WriteDranedorIntent(connection, transaction, unknown);
        AuditDranedor(connection, transaction, "payment-needs-review", new { intentId = current.IntentId, reason }, now);
        transaction.Commit();
        return unknown;
    }

    public DranedorIntentRecord AbandonDranedorIntent(string id, string tabletId, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var current = ReadDranedorIntent(connection, transaction, id, tabletId);
        // Repeating the call on an abandoned or expired intent simply returns it. Any state other
        // than "prepared" means the terminal may already hold the payment, so the call is refused.
        if (current.Status is "abandoned" or "expired") { transaction.Commit(); return current; }
        if (current.Status != "prepared") throw InvalidDranedor("already-started", "단말에 전달된 결제는 해제할 수 없습니다. 카운터에서 확인해 주세요.", 409);
        var abandoned = current with { Status = "abandoned" };
        WriteDranedorIntent(connection, transaction, abandoned);
        // Deleting the reservations frees their keys for other intents.
        using (var delete = DranedorCommand(connection, transaction, "DELETE FROM dranedor_reservations WHERE intent_id=@id;", ("id", id)))
            delete.ExecuteNonQuery();
        AuditDranedor(connection, transaction, "payment-abandoned", new { intentId = current.IntentId, tabletId }, now);
        transaction.Commit();
        return abandoned;
    }
}
