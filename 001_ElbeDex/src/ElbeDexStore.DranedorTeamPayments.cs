/*
 * Keeps team-room payment records in PostgreSQL and moves each one through a set of states.
 * CreateDranedorTeamPayment inserts a "pending" record. BeginDranedorTeamGrant fixes the time
 * grants for a "paid" record and sets it to "granting", ApplyDranedorTeamGrant saves one coupon
 * per target, and FinishDranedorTeamGrant sets "used" once every target has a grant row. The
 * refund methods move records between the refund, kept and manual states. Each write opens its own
 * transaction, calls LockDranedor before reading, and commits even when it returns early, so a
 * repeated call is answered from stored state instead of being applied twice.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    public DranedorTeamPayment BeginDranedorTeamGrant(
        string intentId,
        IReadOnlyList<DranedorTeamGrantTarget> targets,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Taken before the read so that the state check and the write that follows run inside the
        // same locked transaction.
        LockDranedor(connection, transaction, null);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // A repeated Begin call is idempotent. If the grants stored are the same, the stored
        // payment is returned unchanged.
        if (payment.State is "granting" or "used")
        {
            // The two lists are compared as serialized JSON, so the same targets in a different
            // order also count as a change and are rejected.
            if (JsonSerializer.Serialize(payment.Grants, SerializerOptions) !=
                JsonSerializer.Serialize(targets, SerializerOptions))
                throw InvalidDranedor("team-grant-changed", "이미 시작한 시간 지급 내용을 바꿀 수 없습니다.", 409);
            transaction.Commit();
            return payment;
        }
        // Rules for a grant are: at most 50 targets, minutes positive and a multiple of 10, a
        // non-blank owner, and owners unique ignoring case. Uniqueness matters because
        // ApplyDranedorTeamGrant uses SingleOrDefault on the owner.
        if (payment.State != "paid" || targets.Count > 50 ||
            targets.Any(target => target.Minutes <= 0 || target.Minutes % 10 != 0 || string.IsNullOrWhiteSpace(target.ExpectedOwner)) ||
            targets.Select(target => target.ExpectedOwner).Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Count)
            throw InvalidDranedor("team-grant-conflict", "시간 지급 대상 또는 결제 상태를 다시 확인해 주세요.", 409);
        // The targets are frozen here, and ApplyDranedorTeamGrant later checks each coupon against
        // them.
        payment = payment with { State = "granting", Grants = targets, UpdatedAtUtc = now };
        WriteDranedorTeamPayment(connection, transaction, payment);
        transaction.Commit();
        return payment;
    }

    public bool ApplyDranedorTeamGrant(string intentId, TimeCouponSnapshot coupon, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, coupon);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // Guest owners are matched with a "GUEST-" prefix, so a Begin target for a guest must be
        // written in that form.
        var owner = coupon.OwnerType == "Guest" ? "GUEST-" + coupon.OwnerId : coupon.OwnerId;
        var target = payment.Grants?.SingleOrDefault(t => t.ExpectedOwner.Equals(owner, StringComparison.OrdinalIgnoreCase));
        // The coupon must match a frozen target exactly: same minutes, price zero, and an id built
        // as intentId + "-grant-" + the first 24 characters of the owner's hash. Any other coupon
        // is refused.
        if (payment.State != "granting" || target is null ||
            coupon.GrantedMinutes != target.Minutes || coupon.Price != 0 ||
            coupon.CouponId != intentId + "-grant-" + DranedorPolicy.Hash(owner)[..24])
            throw InvalidDranedor("team-grant-conflict", "확정한 시간 지급 내용이 아닙니다.", 409);
        // A grant row for this intent and coupon means the grant was already applied. The method
        // then returns false without writing anything.
        var existing = DranedorScalar(connection, transaction,
            "SELECT 1 FROM dranedor_team_grants WHERE intent_id=@id AND coupon_id=@coupon;",
            ("id", intentId), ("coupon", coupon.CouponId));
        if (existing is not null)
        {
            transaction.Commit();
            return false;
        }
        // A coupon that exists without a grant row does not match the recorded grants, so it is
        // treated as a conflict and not overwritten.
        if (LoadTimeCouponForUpdate(connection, transaction, GetCurrentEncryptionKey(), coupon.CouponId) is not null)
            throw InvalidDranedor("team-coupon-conflict", "지급 기록과 쿠폰이 일치하지 않습니다.", 409);
        UpsertTimeCoupon(connection, transaction, coupon, GetCurrentEncryptionKey(), false);
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, now.ToString("O"));
        // This row is what FinishDranedorTeamGrant counts. It is written in the same transaction
        // as the coupon, so the two commit together or not at all.
        using var command = DranedorCommand(connection, transaction, """
            INSERT INTO dranedor_team_grants(intent_id,owner_type,owner_id,coupon_id,minutes,created_at)
            VALUES(@id,@type,@owner,@coupon,@minutes,@now);
            """, ("id", intentId), ("type", coupon.OwnerType), ("owner", coupon.OwnerId),
            ("coupon", coupon.CouponId), ("minutes", target.Minutes), ("now", now));
        command.ExecuteNonQuery();
        transaction.Commit();
        return true;
    }

    public DranedorTeamPayment FinishDranedorTeamGrant(string intentId, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // A finished payment is returned as it stands, which makes repeated Finish calls harmless.
        if (payment.State == "used")
        {
            transaction.Commit();
            return payment;
        }
        // count(*) comes back as a PostgreSQL bigint, hence the cast to long. The null fallback
        // treats "no result" as zero grants.
        var granted = (long)(DranedorScalar(connection, transaction,
            "SELECT count(*) FROM dranedor_team_grants WHERE intent_id=@id;",
            ("id", intentId)) ?? 0L);
        // The payment is finished only once every target has a grant row. A count mismatch means
        // some ApplyDranedorTeamGrant calls have not yet succeeded.
        if (payment.State != "granting" || granted != (payment.Grants?.Count ?? 0))
            throw InvalidDranedor("team-grant-pending", "시간 지급이 아직 완료되지 않았습니다.", 409);
        // For deposits, the linked product order is found through the intent's first source. Its
        // order and revenue times are restamped to the moment the grants finished.
        if (payment.Kind == "deposit")
        {
            var intent = ReadDranedorIntent(connection, transaction, intentId, payment.TabletId);
            var order = LoadProductOrderForUpdate(connection, transaction, GetCurrentEncryptionKey(), intent.Sources[0].SourceId) ??
                throw InvalidDranedor("team-order-missing", "팀룸 승인 주문을 확인해 주세요.", 409);
            order = order with { OrderedAtUtc = now.ToString("O"), TeamRoomRevenueAtUtc = now.ToString("O") };
            UpsertProductOrderRows(connection, transaction,
                new ProductOrderHistorySnapshot(new[] { order }, null), GetCurrentEncryptionKey(), false, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { order.OrderId });
            UpsertMeta(connection, transaction, LastProductOrdersSavedKey, now.ToString("O"));
        }
        payment = payment with { State = "used", UpdatedAtUtc = now };
        WriteDranedorTeamPayment(connection, transaction, payment);
        transaction.Commit();
        return payment;
    }

    /// <summary>
    /// An upsert keyed on intent_id. On conflict only the entry, ticket, state, update time and
    /// payload change, so kind, amount, hours, tablet and creation time keep the values from the
    /// first insert.
    /// </summary>
    private void WriteDranedorTeamPayment(NpgsqlConnection connection, NpgsqlTransaction transaction, DranedorTeamPayment payment)
    {
        using var command = DranedorCommand(connection, transaction, """
            INSERT INTO dranedor_team_payments(intent_id,entry_id,ticket_no,kind,state,amount,hours,tablet_id,created_at,updated_at,payload)
            VALUES(@id,@entry,@ticket,@kind,@state,@amount,@hours,@tablet,@created,@updated,@payload)
            ON CONFLICT(intent_id) DO UPDATE SET entry_id=excluded.entry_id,ticket_no=excluded.ticket_no,
                state=excluded.state,updated_at=excluded.updated_at,payload=excluded.payload;
            """, ("id", payment.IntentId), ("entry", payment.EntryId), ("ticket", payment.TicketNo),
             ("kind", payment.Kind), ("state", payment.State), ("amount", payment.Amount),
             ("hours", payment.Hours), ("tablet", payment.TabletId),
             ("created", payment.CreatedAtUtc), ("updated", payment.UpdatedAtUtc),
             ("payload", ProtectDranedor(payment)));
        command.ExecuteNonQuery();
    }

    public DranedorTeamPayment LinkDranedorTeamPayment(string intentId, string entryId, string ticketNo, DateTime now)
    {
        // The ticket format is checked before any database work, so a bad ticket never opens a
        // connection.
        if (!TeamRoomTickets.IsValid(ticketNo))
            throw InvalidDranedor("invalid-ticket", "접수 번호를 확인해 주세요.", 409);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // Linking only fills empty fields or repeats the same values. A payment already tied to
        // another entry or ticket is rejected. Example: stored EntryId "A" with entryId "B"
        // throws.
        if ((payment.EntryId.Length > 0 && payment.EntryId != entryId) ||
            (payment.TicketNo.Length > 0 && payment.TicketNo != ticketNo))
            throw InvalidDranedor("team-payment-conflict", "다른 접수에 연결된 결제입니다.", 409);
        payment = payment with { EntryId = entryId, TicketNo = ticketNo, UpdatedAtUtc = now };
        WriteDranedorTeamPayment(connection, transaction, payment);
        transaction.Commit();
        return payment;
    }

    public DranedorTeamPayment CollectDranedorTeamRefund(string intentId, string reason, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // Only a "paid" payment moves to "refund-wait". Any other state is returned unchanged, and
        // the empty transaction is still committed.
        if (payment.State == "paid")
        {
            payment = payment with { State = "refund-wait", Reason = InputSecurity.NormalizePlainText(reason, 100, true),
                UpdatedAtUtc = now };
            WriteDranedorTeamPayment(connection, transaction, payment);
        }
        transaction.Commit();
        return payment;
    }

    public DranedorIntentRecord PromoteDranedorTeamLateApproval(string intentId, string tabletId, DranedorPaymentResult result, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var intent = ReadDranedorIntent(connection, transaction, intentId, tabletId);
        // The call is accepted only for a team intent whose status is "abandoned" or whose failure
        // code is "late-approval-after-abort". Operator precedence groups the two status tests
        // together.
        if (!IsDranedorTeamIntent(intent) || intent.Status != "abandoned" && intent.FailureCode != "late-approval-after-abort")
            throw InvalidDranedor("team-payment-conflict", "늦은 승인 처리 상태가 아닙니다.", 409);
        DranedorPolicy.ValidateResult(intent, result);
        // When a result hash is already stored, the new result must serialize and hash to the same
        // value, so a changed callback cannot replace a kept one.
        if (!string.IsNullOrEmpty(intent.ResultHash) && intent.ResultHash != DranedorPolicy.Hash(JsonSerializer.Serialize(result, SerializerOptions)))
            throw InvalidDranedor("callback-changed", "이미 보존된 승인 결과와 다릅니다.", 409);
        // Once an intent is bound to a provider, a late approval from a different provider is
        // refused.
        if (intent.ProviderBound && intent.ProviderId != result.ProviderId)
            throw InvalidDranedor("approval-mismatch", "원승인 단말이 다릅니다.", 409);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        WriteDranedorTeamPayment(connection, transaction, payment with { Reason = "late-approval", UpdatedAtUtc = now });
        // The failure code is cleared and the intent is bound to the approving provider. Its
        // status returns to "processing" so it can continue.
        intent = intent with { Status = "processing", FailureCode = "", ProviderId = result.ProviderId, ProviderBound = true };
        WriteDranedorIntent(connection, transaction, intent);
        transaction.Commit();
        return intent;
    }

    public DranedorTeamPayment ManageDranedorTeamRefund(string intentId, string action, string reason, string method, DateTime now, int amount = 0)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "결제가 없습니다.", 409);
        // "recall" withdraws a refund that was sent but not started. It moves the payment back to
        // "refund-wait" and marks its pending cancel requests as failed.
        if (action == "recall")
        {
            if (payment.State != "refund-sent")
                throw InvalidDranedor("team-refund-state", "아직 시작하지 않은 환불 요청만 철회할 수 있습니다.", 409);
            var stored = DranedorScalar(connection, transaction,
                "SELECT meta_value FROM meta WHERE meta_key=@key;", ("key", AppPaymentCancelRequestsMetaKey)) as string;
            // The stored history may be plain JSON, recognised by a leading '{', or a protected
            // payload. A missing value starts from an empty history.
            var historyValue = stored is null ? VanPaymentDefaults.CreateEmptyCancelRequestHistory() :
                VanPaymentDefaults.NormalizeCancelRequestHistory(
                    stored.TrimStart().StartsWith('{') ?
                    JsonSerializer.Deserialize<AppPaymentCancelRequestHistorySnapshot>(stored, SerializerOptions) :
                    UnprotectDranedor<AppPaymentCancelRequestHistorySnapshot>(stored));
            // A cancel request for this intent that is already "processing" blocks the recall,
            // because it has started at the card side.
            if (historyValue.Requests.Any(r => r.OrderId == intentId && r.Status == "processing"))
                throw InvalidDranedor("cancel-already-started", "진행 중인 카드 취소는 철회할 수 없습니다.", 409);
            // Only this intent's "pending" requests become "failed", stamped with the completion
            // time. Every other request is copied unchanged.
            RewriteAppPaymentCancelRequestHistory(connection, transaction,
                new AppPaymentCancelRequestHistorySnapshot(historyValue.Requests.Select(r =>
                    r.OrderId == intentId && r.Status == "pending" ?
                    r with { Status = "failed", Message = "팀룸 환불 요청 철회", CompletedAtUtc = now.ToString("O") } : r).ToArray()), GetCurrentEncryptionKey());
            payment = payment with { State = "refund-wait", UpdatedAtUtc = now };
        }
        else
        {
            // "keep" maps to "kept" and "manual" to "manual". Any other action maps to an empty
            // state, which is then passed to CanTransition.
            var state = action == "keep" ? "kept" : action == "manual" ? "manual" : "";
            if (!TeamRoomPayStates.CanTransition(payment.State, state,
                    payment.Kind == "deposit" && payment.Reason is "absent" or "call-expired", payment.Kind == "extend"))
                throw InvalidDranedor("team-refund-state", "이 결제 상태에서는 처리할 수 없습니다.", 409);
            // A manual refund needs a reason, a method of bank, cash or other, and an amount from
            // 1 up to the payment amount. Example: with Amount 30000, an amount of 30001 returns
            // 400.
            if (action == "manual" && (string.IsNullOrWhiteSpace(reason) ||
                method is not ("bank" or "cash" or "other") || amount <= 0 || amount > payment.Amount))
                throw InvalidDranedor("manual-reason-required", "별도 환불 사유와 수단을 입력해 주세요.", 400);
            // For manual refunds, method and reason are saved together as "method · reason", cut
            // to 100 characters. Other actions keep the earlier reason and refund amount.
            payment = payment with { State = state, UpdatedAtUtc = now,
                Reason = action == "manual" ? InputSecurity.NormalizePlainText(method + " · " + reason, 100, true) : payment.Reason,
                ManualRefundAmount = action == "manual" ? amount : payment.ManualRefundAmount };
        }
        WriteDranedorTeamPayment(connection, transaction, payment);
        transaction.Commit();
        return payment;
    }

    public void ReportDranedorTabletMode(string tabletId, string mode, DateTime now,
        string expectedDeviceToken, bool authorizeManagement = false)
    {
        // Mode and token format are checked before connecting, so bad input fails without touching
        // the database.
        if (mode is not ("pay" or "trm" or "trr"))
            throw InvalidDranedor("invalid-tablet-mode", "앱 모드를 확인해 주세요.", 400);
        if (!DranedorPolicy.IsToken(expectedDeviceToken))
            throw InvalidDranedor("tablet-revoked", "등록 해제된 태블릿입니다.", 401);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        string currentMode;
        DateTime? currentChangedAt;
        bool currentAuthorized;
        // FOR UPDATE locks the tablet row until commit. The token_hash IS NOT NULL filter means a
        // revoked tablet finds no row at all.
        using (var select = DranedorCommand(connection, transaction,
            "SELECT app_mode,app_mode_at,team_room_mode_authorized,token_hash FROM dranedor_tablets WHERE tablet_id=@id AND token_hash IS NOT NULL FOR UPDATE;",
            ("id", tabletId)))
        using (var reader = select.ExecuteReader())
        {
            if (!reader.Read())
                throw InvalidDranedor("tablet-revoked", "등록 해제된 태블릿입니다.", 401);
            // The stored hash is compared in fixed time against the hash of the presented token. A
            // mismatch gets the same 401 as a missing tablet.
            if (!SecurityTokenComparer.FixedTimeEquals(reader.GetString(3), DranedorPolicy.Hash(expectedDeviceToken)))
                throw InvalidDranedor("tablet-revoked", "등록 해제된 태블릿입니다.", 401);
            currentMode = reader.GetString(0);
            currentChangedAt = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
            currentAuthorized = reader.GetBoolean(2);
        }
        // Switching to "trm" needs authorizeManagement, unless the tablet is already in "trm" with
        // authorization granted.
        if (mode == "trm" && !authorizeManagement &&
            !(currentMode == "trm" && currentAuthorized))
            throw InvalidDranedor("manage-mode-authorization-required", "팀룸 관리 모드를 승인하려면 관리용 비밀번호를 다시 입력해 주세요.", 403);
        // The authorized flag is written as true exactly when the new mode is "trm", so leaving
        // that mode clears it.
        var recovery = mode == "trm";
        // Time is cut to whole microseconds, PostgreSQL's timestamp precision, so that times
        // compared here match what is stored.
        now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMicrosecond, now.Kind);
        // An unchanged mode and flag keep the old time. Otherwise the time must move forward: if
        // the stored time is at or after now, it advances by one microsecond. Example: stored
        // 10:00:00.000005 with now 10:00:00.000003 gives 10:00:00.000006.
        var changedAt = currentMode == mode && currentAuthorized == recovery && currentChangedAt.HasValue
            ? currentChangedAt.Value
            : currentChangedAt.HasValue && currentChangedAt.Value >= now
                ? currentChangedAt.Value.AddTicks(TimeSpan.TicksPerMicrosecond)
                : now;
        using (var update = DranedorCommand(connection, transaction,
            "UPDATE dranedor_tablets SET app_mode=@mode,app_mode_at=@now,team_room_mode_authorized=@authorized WHERE tablet_id=@id;",
            ("mode", mode), ("now", changedAt), ("authorized", recovery), ("id", tabletId)))
        {
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public DranedorTeamPayment CreateDranedorTeamPayment(DranedorTeamPayment payment)
    {
        DranedorPolicy.Identifier(payment.IntentId, 80);
        DranedorPolicy.Identifier(payment.TabletId, 80);
        // A new payment must be "pending", of kind deposit, fee or extend, with an amount from 1
        // to 10,000,000 and hours from 0 to 6. A ticket may be empty, but if present it must be
        // valid.
        if (payment.State != "pending" || payment.Kind is not ("deposit" or "fee" or "extend") ||
            payment.Amount is <= 0 or > 10000000 || payment.Hours is < 0 or > 6 ||
            (payment.TicketNo.Length > 0 && !TeamRoomTickets.IsValid(payment.TicketNo)) ||
            payment.EntryId.Length > 100 || payment.Reason.Length > 100)
            throw InvalidDranedor("invalid-team-payment", "팀룸 결제 정보를 확인해 주세요.", 400);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var existing = ReadDranedorTeamPayment(connection, transaction, payment.IntentId);
        if (existing is not null)
        {
            // A record with the same intent id must compare equal to the incoming record for the
            // call to count as a retry. Any difference is a conflict.
            if (existing != payment)
                throw InvalidDranedor("team-payment-conflict", "이미 처리한 결제 요청입니다.", 409);
            transaction.Commit();
            return existing;
        }
        // A plain insert with no ON CONFLICT clause. The read under the lock above is what stops
        // duplicates from reaching it.
        using var command = DranedorCommand(connection, transaction, """
            INSERT INTO dranedor_team_payments(intent_id,entry_id,ticket_no,kind,state,amount,hours,tablet_id,created_at,updated_at,payload)
            VALUES(@id,@entry,@ticket,@kind,@state,@amount,@hours,@tablet,@created,@updated,@payload);
            """, ("id", payment.IntentId), ("entry", payment.EntryId), ("ticket", payment.TicketNo),
                ("kind", payment.Kind), ("state", payment.State), ("amount", payment.Amount),
                ("hours", payment.Hours), ("tablet", payment.TabletId),
                ("created", payment.CreatedAtUtc), ("updated", payment.UpdatedAtUtc),
                ("payload", ProtectDranedor(payment)));
        command.ExecuteNonQuery();
        transaction.Commit();
        return payment;
    }

    public DranedorTeamPayment? GetDranedorTeamPayment(string intentId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // Read without a transaction or LockDranedor, so the result is only a snapshot.
        return ReadDranedorTeamPayment(connection, null, intentId);
    }

    public IReadOnlyList<DranedorTeamPayment> LoadDranedorTeamPayments(string? ticketNo = null, bool unsettledOnly = false)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // An empty ticket, including null mapped to "", turns off the ticket filter. unsettledOnly
        // leaves out the four final states: refunded, kept, used and manual.
        using var command = DranedorCommand(connection, null, """
            SELECT payload FROM dranedor_team_payments
            WHERE (@ticket='' OR ticket_no=@ticket)
                AND (NOT @unsettled OR state NOT IN ('refunded','kept','used','manual'))
            ORDER BY created_at,intent_id;
            """, ("ticket", ticketNo ?? ""), ("unsettled", unsettledOnly));
        using var reader = command.ExecuteReader();
        var result = new List<DranedorTeamPayment>();
        while (reader.Read()) result.Add(UnprotectDranedor<DranedorTeamPayment>(reader.GetString(0)));
        return result;
    }

    public IReadOnlySet<string> LoadStartedDranedorTeamPaymentEntryIds(IEnumerable<string> entryIds)
    {
        // Blank ids are dropped and duplicates removed. An empty list returns an empty set without
        // opening a connection.
        var ids = entryIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0) return new HashSet<string>(StringComparer.Ordinal);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // An entry counts as started once any of its payments is in "granting" or "used", the
        // states set by BeginDranedorTeamGrant and FinishDranedorTeamGrant.
        using var command = DranedorCommand(connection, null, """
            SELECT DISTINCT entry_id FROM dranedor_team_payments
            WHERE entry_id = ANY(@ids) AND state IN ('granting','used');
            """, ("ids", ids));
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }
}
