/*
 * Checks payment intents that a tablet submits against the live seat, rate-plan, order and
 * grouped-payment rows, and loads and stores tablets, intents, reservations and audit rows as
 * encrypted JSON. Every helper runs on a connection and transaction the caller supplies; only
 * ConfirmDranedorNoCharge opens its own. That method takes the shared locks, reads the intent,
 * decides whether a no-charge close is allowed, then marks the intent abandoned, frees its
 * reservations, audits and commits. Payloads are encrypted with the current key through
 * ProtectDranedor and decrypted through UnprotectDranedor. The revision in dranedor_settings is
 * read with the tablet list and replaced by ChangeDranedorRevision.
 */
using Npgsql;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Throws a DranedorException if any source of the intent no longer matches the database. The
    /// seat and plan rows are read FOR UPDATE, so they stay locked until the caller's transaction
    /// ends. With approved set, a changed seat occupant is tolerated rather than rejected.
    /// </summary>
    private void ValidateDranedorSources(NpgsqlConnection connection, NpgsqlTransaction transaction, DranedorIntentRecord intent, bool approved = false)
    {
        // The tablet must still be registered even for team intents, which never use its seat
        // list.
        var tablet = ReadDranedorTablet(connection, transaction, intent.TabletId, true);
        // A team intent is checked only through its first source, and the method returns before
        // any seat, order or grouped-payment check.
        if (IsDranedorTeamIntent(intent))
        {
            var source = intent.Sources[0];
            var plan = source.TeamRoom ?? throw InvalidDranedor("team-plan-missing", "팀룸 결제 내용을 확인해 주세요.", 409);
            // Hours must be 0 to 6, and the source amount must equal the intent amount. For
            // team-fee or team-extend, Hours must be at least 1 and hourly times hours must equal
            // the amount, so 3000 times 2 needs 6000. A team-deposit must be 1000 to 100000 in
            // steps of 1000: 5000 passes, while 5500 and 500 fail.
            if (plan.Entry.EntryId.Length == 0 || plan.Entry.RoomId.Length == 0 || plan.HourlyAmount < 0 || plan.Hours is < 0 or > 6 || source.Amount != intent.Amount || source.Kind is "team-fee" or "team-extend" && (plan.Hours < 1 || (long)plan.HourlyAmount * plan.Hours != source.Amount) || source.Kind == "team-deposit" && (source.Amount < 1000 || source.Amount > 100000 || source.Amount % 1000 != 0)) throw InvalidDranedor("invalid-team-plan", "팀룸 결제 금액과 시간을 확인해 주세요.", 409);
            // Another non-pending, non-refunded, non-manual payment on the same entry blocks this
            // one, unless this intent's own team payment is recorded with reason late-approval.
            if (ReadDranedorTeamPayment(connection, transaction, intent.IntentId)?.Reason != "late-approval" && DranedorScalar(connection, transaction, "SELECT 1 FROM dranedor_team_payments WHERE entry_id=@entry AND intent_id<>@id\r\n    AND state NOT IN ('pending','refunded','manual') LIMIT 1;", ("entry", plan.Entry.EntryId), ("id", intent.IntentId)) is not null) throw InvalidDranedor("payment-reserved", "이미 결제된 팀룸 대기입니다.", 409);
            return;
        }
        // Seat numbers are matched against the tablet's list without regard to case.
        if (!tablet.SeatNumbers.Contains(intent.SeatNumber, StringComparer.OrdinalIgnoreCase)) throw InvalidDranedor("seat-out-of-scope", "이 태블릿의 담당 좌석이 아닙니다.", 403);
        var encryptionKey = GetCurrentEncryptionKey();
        SeatLayoutSnapshot? currentSeat;
        using (var seatCommand = DranedorCommand(connection, transaction, "SELECT payload FROM seat_layouts WHERE row_key=@seat FOR UPDATE;", ("seat", intent.SeatNumber)))
        {
            var currentSeatPayload = seatCommand.ExecuteScalar() as string;
            // A missing seat row leaves currentSeat null, which counts as a changed seat below.
            currentSeat = currentSeatPayload is null ? null : JsonSerializer.Deserialize<SeatLayoutSnapshot>(EncryptionServices.Decrypt(currentSeatPayload, encryptionKey), SerializerOptions);
        }
        // The assigned member's id is preferred over the seat's own MemberId. Any difference in
        // member or in session identity marks the seat as changed.
        var seatChanged = currentSeat is null || (currentSeat.AssignedMember?.MemberId ?? currentSeat.MemberId) != intent.MemberId || DranedorPolicy.SessionIdentity(currentSeat) != intent.SessionIdentity;
        if (seatChanged && !approved) throw InvalidDranedor("seat-session-changed", "좌석 이용자가 변경되었습니다. 다시 선택해 주세요.", 409);
        foreach (var source in intent.Sources)
        {
            if (source.Kind == "topup")
            {
                // Each topup source must carry the rate plan the tablet saw, so it can be compared
                // field by field with the locked current plan.
                var intentPlan = source.RatePlan ?? throw InvalidDranedor("missing-rate-plan", "충전 상품 정보를 확인해 주세요.", 409);
                RatePlanSnapshot? currentPlan;
                using (var planCommand = DranedorCommand(connection, transaction, "SELECT payload FROM rate_plans WHERE row_key=@id FOR UPDATE;", ("id", intentPlan.PlanId)))
                {
                    var currentPlanPayload = planCommand.ExecuteScalar() as string;
                    currentPlan = currentPlanPayload is null ? null : JsonSerializer.Deserialize<RatePlanSnapshot>(EncryptionServices.Decrypt(currentPlanPayload, encryptionKey), SerializerOptions);
                }
                // For GUEST-ABC the owner id becomes ABC and the type Guest; any other member id
                // is used whole, with type Member.
                var currentOwnerId = !intent.MemberId.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase) ? intent.MemberId : intent.MemberId[6..];
                var currentOwnerType = intent.MemberId.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase) ? "Guest" : "Member";
                // The current plan must be active with positive duration and price, and its
                // serialized hash must equal the source revision. Every listed field must match,
                // and the owner must match. The charged price may be at most the current price but
                // must be positive, and the plan type must equal the owner type.
                if (currentPlan is null || !currentPlan.IsActive || currentPlan.DurationMinutes <= 0 || currentPlan.Price <= 0 || DranedorPolicy.Hash(JsonSerializer.Serialize(currentPlan)) != source.Revision || intentPlan.PlanId != currentPlan.PlanId || intentPlan.PlanType != currentPlan.PlanType || intentPlan.PlanName != currentPlan.PlanName || intentPlan.DurationMinutes != currentPlan.DurationMinutes || intentPlan.ValidDays != currentPlan.ValidDays || intentPlan.SaleDaysCsv != currentPlan.SaleDaysCsv || intentPlan.SaleStartTime != currentPlan.SaleStartTime || intentPlan.SaleEndTime != currentPlan.SaleEndTime || source.Amount != intentPlan.Price || intentPlan.Price <= 0 || intentPlan.Price > currentPlan.Price || source.OwnerId != currentOwnerId || source.OwnerType != currentOwnerType || intentPlan.PlanType != currentOwnerType) throw InvalidDranedor("rate-plan-changed", "충전 상품 또는 이용자가 변경되었습니다. 다시 선택해 주세요.", 409);
            }
            else if (source.Kind == "food")
            {
                var order = LoadProductOrderForUpdate(connection, transaction, encryptionKey, source.SourceId);
                // The order must sit on this seat, be eligible, have been placed by the same
                // member regardless of case, and carry a parsable time. When the seat is
                // unchanged, the order must not predate the session entry, which is read as local
                // time when it has no offset. Amount and revision must match too. On a changed
                // seat, which is possible only when approved, the entry check is skipped.
                if (order is null || !OrderBelongsToDranedorSeat(order, intent.SeatNumber) || !DranedorPolicy.IsEligibleOrder(order) || !string.Equals(order.OrderedByMemberId, intent.MemberId, StringComparison.OrdinalIgnoreCase) || !DateTimeOffset.TryParse(order.OrderedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var orderedAt) || (!seatChanged && (!DateTimeOffset.TryParse(currentSeat!.EntryTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var sessionEntered) || orderedAt < sessionEntered)) || order.TotalAmount != source.Amount || WirelessGroupedPaymentPolicy.Revision(order) != source.Revision) throw InvalidDranedor("order-changed", "선택한 주문이 변경되었습니다. 다시 선택해 주세요.", 409);
            }
            else throw InvalidDranedor("unsupported-payment-source", "결제 종류를 확인해 주세요.", 409);
        }
        // Every stored grouped-payment snapshot is scanned, not only those of this intent.
        using var grouped = DranedorCommand(connection, transaction, "SELECT meta_value FROM meta WHERE meta_key LIKE @prefix;", ("prefix", WirelessGroupedPaymentMetaPrefix + "%"));
        using var reader = grouped.ExecuteReader();
        while (reader.Read())
        {
            // One undecryptable or null snapshot fails the whole check.
            var snapshot = JsonSerializer.Deserialize<WirelessGroupedPaymentSnapshot>(EncryptionServices.Decrypt(reader.GetString(0), encryptionKey), SerializerOptions) ?? throw InvalidDranedor("payment-state-damaged", "기존 결제 상태를 확인할 수 없습니다.", 409);
            // A snapshot that locks its orders blocks this intent if it includes any of the
            // intent's food orders.
            if (WirelessGroupedPaymentPolicy.LocksOrder(snapshot) && snapshot.Members.Any(m => intent.Sources.Any(s => s.Kind == "food" && s.SourceId == m.OrderId))) throw InvalidDranedor("payment-reserved", "다른 단말에서 결제를 진행 중입니다.", 409);
        }
    }

    /// <summary>
    /// A leading PC- is removed, matching any case, and spaces are trimmed, so PC-07 and pc-07 both
    /// become 07 and match; 7 and 07 do not.
    /// </summary>
    private static bool OrderBelongsToDranedorSeat(ProductOrderRecordSnapshot order, string seat) => string.Equals(order.SeatLabel.Trim().Replace("PC-", "", StringComparison.OrdinalIgnoreCase), seat.Trim().Replace("PC-", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Team intents reserve their request, entry and owner keys. Other intents reserve one key per
    /// food order plus one for the seat.
    /// </summary>
    private static IEnumerable<string> DranedorReservationKeys(DranedorIntentRecord intent)
    {
        if (IsDranedorTeamIntent(intent)) return ["team:" + intent.ClientRequestId, "team-entry:" + intent.Sources[0].TeamRoom!.Entry.EntryId, "team-owner:" + intent.Sources[0].TeamRoom!.OwnerReservationKey];
        return intent.Sources.Where(s => s.Kind == "food").Select(s => "order:" + s.SourceId).Append("seat:" + intent.SeatNumber);
    }

    private (string Revision, IReadOnlyList<DranedorTablet> Tablets) ReadDranedorTablets(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        // A missing settings row reports the revision initial.
        var revision = (string?)DranedorScalar(connection, transaction, "SELECT revision FROM dranedor_settings WHERE id=1;") ?? "initial";
        using var command = DranedorCommand(connection, transaction, "SELECT payload,token_hash,last_seen_at,claimable_until,app_mode,app_mode_at,team_room_mode_authorized FROM dranedor_tablets ORDER BY tablet_id;");
        using var reader = command.ExecuteReader();
        var list = new List<DranedorTablet>();
        while (reader.Read())
        {
            var lastSeen = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2);
            // A tablet is online only if it is registered and was seen within the last 35 seconds;
            // a null last-seen compares false. An unregistered tablet never reports a claim
            // deadline.
            list.Add(UnprotectDranedor<DranedorTablet>(reader.GetString(0)) with { IsRegistered = !reader.IsDBNull(1), LastSeenAtUtc = lastSeen, IsOnline = lastSeen > DateTime.UtcNow.AddSeconds(-35) && !reader.IsDBNull(1), ClaimableUntilUtc = reader.IsDBNull(1) || reader.IsDBNull(3) ? null : reader.GetDateTime(3), AppMode = reader.GetString(4), AppModeAtUtc = reader.IsDBNull(5) ? null : reader.GetDateTime(5), TeamRoomModeAuthorized = reader.GetBoolean(6) });
        }
        return (revision, list);
    }

    private DranedorTablet ReadDranedorTablet(NpgsqlConnection connection, NpgsqlTransaction transaction, string id, bool requireRegistered)
    {
        using var command = DranedorCommand(connection, transaction, "SELECT payload,token_hash,app_mode,app_mode_at,team_room_mode_authorized FROM dranedor_tablets WHERE tablet_id=@id;", ("id", id));
        using var reader = command.ExecuteReader();
        // A missing row, or an unregistered row when registration is required, gives 401.
        if (!reader.Read() || requireRegistered && reader.IsDBNull(1)) throw InvalidDranedor("tablet-revoked", "등록 해제된 태블릿입니다.", 401);
        return UnprotectDranedor<DranedorTablet>(reader.GetString(0)) with { IsRegistered = !reader.IsDBNull(1), AppMode = reader.GetString(2), AppModeAtUtc = reader.IsDBNull(3) ? null : reader.GetDateTime(3), TeamRoomModeAuthorized = reader.GetBoolean(4) };
    }

    private DranedorIntentRecord ReadDranedorIntent(NpgsqlConnection connection, NpgsqlTransaction transaction, string id, string tabletId)
    {
        using var command = DranedorCommand(connection, transaction, "SELECT payload FROM dranedor_intents WHERE intent_id=@id AND tablet_id=@tablet;", ("id", id), ("tablet", tabletId));
        // The lookup is scoped to the tablet, so another tablet's intent reads as missing with
        // 404.
        return command.ExecuteScalar() is string payload ? UnprotectDranedor<DranedorIntentRecord>(payload) : throw InvalidDranedor("intent-missing", "이 태블릿의 결제 요청을 찾을 수 없습니다.", 404);
    }

    private void WriteDranedorIntent(NpgsqlConnection connection, NpgsqlTransaction transaction, DranedorIntentRecord intent)
    {
        // The plain state column is written alongside the encrypted payload, so queries such as
        // the expiry sweep can filter on state without decrypting.
        using var command = DranedorCommand(connection, transaction, "UPDATE dranedor_intents SET state=@state,payload=@payload WHERE intent_id=@id;", ("state", intent.Status), ("payload", ProtectDranedor(intent)), ("id", intent.IntentId));
        command.ExecuteNonQuery();
    }

    private void ExpireDranedorPrepared(NpgsqlConnection connection, NpgsqlTransaction transaction, DateTime now)
    {
        var expired = new List<DranedorIntentRecord>();
        // Intents are collected first and the reader is closed before any update, because one
        // Npgsql connection runs only one command reader at a time.
        using (var command = DranedorCommand(connection, transaction, "SELECT payload FROM dranedor_intents WHERE state='prepared' AND expires_at<=@now FOR UPDATE;", ("now", now)))
        using (var reader = command.ExecuteReader()) while (reader.Read()) expired.Add(UnprotectDranedor<DranedorIntentRecord>(reader.GetString(0)));
        foreach (var intent in expired)
        {
            // Each expired intent is marked expired, and its reservation rows are deleted to free
            // its keys.
            WriteDranedorIntent(connection, transaction, intent with { Status = "expired" });
            using var reserve = DranedorCommand(connection, transaction, "DELETE FROM dranedor_reservations WHERE intent_id=@id;", ("id", intent.IntentId));
            reserve.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The lock keys are taken in a fixed order, grouped payments before dranedor, with the coupon
    /// owner's key last when a coupon is given.
    /// </summary>
    private static void LockDranedor(NpgsqlConnection connection, NpgsqlTransaction transaction, TimeCouponSnapshot? coupon = null) =>
        AcquireFinalSettlementCommitLocks(connection, transaction,
            coupon is null ? ["wireless-grouped-payments", "dranedor"] : ["wireless-grouped-payments", "dranedor", CreateFinalSettlementOwnerLockKey(coupon.OwnerType, coupon.OwnerId)]);

    private static void ChangeDranedorRevision(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        // A new random Guid in N format replaces the revision on every call.
        using var command = DranedorCommand(connection, transaction, "UPDATE dranedor_settings SET revision=@revision WHERE id=1;", ("revision", Guid.NewGuid().ToString("N")));
        command.ExecuteNonQuery();
    }

    private void AuditDranedor(NpgsqlConnection connection, NpgsqlTransaction transaction, string kind, object value, DateTime now)
    {
        // The audit payload is encrypted like intent payloads, and only kind and time stay
        // readable.
        using var command = DranedorCommand(connection, transaction, "INSERT INTO dranedor_audit(created_at,kind,payload) VALUES(@now,@kind,@payload);", ("now", now), ("kind", kind), ("payload", ProtectDranedor(value)));
        command.ExecuteNonQuery();
    }

    private string ProtectDranedor<T>(T value) => EncryptionServices.Encrypt(JsonSerializer.Serialize(value, SerializerOptions), GetCurrentEncryptionKey());
    /// <summary>
    /// A payload that deserializes to null is reported as damaged state rather than returned.
    /// </summary>
    private T UnprotectDranedor<T>(string payload) => JsonSerializer.Deserialize<T>(EncryptionServices.Decrypt(payload, GetCurrentEncryptionKey()), SerializerOptions) ?? throw InvalidDranedor("state-damaged", "보조결제 저장 정보를 확인할 수 없습니다.", 409);

    /// <summary>
    /// The returned command is owned by the caller, who must dispose it.
    /// </summary>
    private static NpgsqlCommand DranedorCommand(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params (string Name, object Value)[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var item in values) command.Parameters.AddWithValue(item.Name, item.Value);
        return command;
    }

    private static object? DranedorScalar(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params (string Name, object Value)[] values)
    {
        using var command = DranedorCommand(connection, transaction, sql, values);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Status defaults to 409 when a caller gives none.
    /// </summary>
    private static DranedorException InvalidDranedor(string code, string message, int status = 409) => new(code, message, status);
    /// <summary>
    /// A stored result hash or any of the listed failure codes counts as evidence that the card may
    /// have been approved.
    /// </summary>
    private static bool HasDranedorApprovalEvidence(DranedorIntentRecord intent) => !string.IsNullOrEmpty(intent.ResultHash) || intent.FailureCode is "late-approval-after-abort" or "approved-not-applied" or "RESULT_STORAGE_FAILED" or "LATE_PREVIOUS_APPROVAL";

    /// <summary>
    /// Lets a counter operator close an intent as never charged once the terminal is confirmed
    /// stopped. A repeat call on an already closed intent returns it again without a second audit.
    /// </summary>
    public DranedorIntentRecord ConfirmDranedorNoCharge(string id, DranedorConfirmNoChargeRequest request, string actor, DateTime now)
    {
        id = DranedorPolicy.Identifier(id, 80);
        // Both confirmations must be true. The trimmed reason must be 1 to 300 characters, and the
        // reason may not contain control characters anywhere; failing any of these gives 400
        // before the database is touched.
        if (request is null || !request.TerminalStopped || !request.NoApprovalConfirmed || request.Reason is null ||
            request.Reason.Trim().Length is < 1 or > 300 || request.Reason.Any(char.IsControl))
        {
            throw InvalidDranedor("no-charge-confirmation-required",
                "단말 거래 종료와 미승인 내역을 확인하고 확인 사유를 입력해 주세요.", 400);
        }
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The same locks as other dranedor writes are held, so the no-charge decision cannot
        // interleave with a grouped payment or cancellation.
        LockDranedor(connection, transaction);
        // Returns the payload, the cancel state and whether a coupon cancel lock exists for the
        // intent.
        using var command = DranedorCommand(connection, transaction,
            """
            SELECT payload,cancel_state,EXISTS(SELECT 1 FROM dranedor_coupon_cancel_locks l WHERE l.group_id=i.intent_id)
            FROM dranedor_intents i WHERE intent_id=@id;
            """,
            ("id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw InvalidDranedor("intent-missing", "결제 확인 항목을 찾지 못했습니다.", 404);
        var intent = UnprotectDranedor<DranedorIntentRecord>(reader.GetString(0));
        var cancelState = reader.GetString(1);
        var couponLock = reader.GetBoolean(2);
        // The reader and command are closed early so that later commands can run on the
        // connection; the using declarations disposing them again is harmless.
        reader.Dispose();
        command.Dispose();
        var availability = DranedorNoChargeResolutionAvailability(
            connection, transaction, intent, cancelState, couponLock);
        // An intent already closed this way, with no approval evidence, no cancel state and no
        // coupon lock, is returned unchanged. The commit releases the locks.
        if (intent.Status == "abandoned" &&
            intent.FailureCode == "counter-confirmed-no-approval" &&
            !availability.CardApprovalEvidence &&
            cancelState.Length == 0 && !couponLock)
        {
            transaction.Commit();
            return intent;
        }
        // The blocking reason from the availability check is passed through as the message.
        if (!availability.Available)
        {
            throw InvalidDranedor("no-charge-resolution-blocked", availability.Message, 409);
        }
        var updated = intent with { Status = "abandoned", FailureCode = "counter-confirmed-no-approval" };
        WriteDranedorIntent(connection, transaction, updated);
        // Deleting reservations frees the seat and order keys for a new intent.
        using (var delete = DranedorCommand(connection, transaction, "DELETE FROM dranedor_reservations WHERE intent_id=@id;", ("id", id)))
            delete.ExecuteNonQuery();
        AuditDranedor(connection, transaction, "counter-confirmed-no-approval", new
        {
            intent.IntentId,
            intent.TabletId,
            intent.Amount,
            Actor = actor,
            Reason = request.Reason.Trim(),
            request.TerminalStopped,
            request.NoApprovalConfirmed
        }, now);
        // The status change, the reservation release and the audit row commit together.
        transaction.Commit();
        return updated;
    }

    private (bool Available, bool CardApprovalEvidence, bool ResolvedLocally, string Message)
        DranedorNoChargeResolutionAvailability(
            NpgsqlConnection connection, NpgsqlTransaction transaction,
            DranedorIntentRecord intent, string cancelState, bool couponLock)
    {
        // The grouped snapshot for this intent is stored under the prefix followed by the intent
        // id.
        var groupedPayload = DranedorScalar(connection, transaction,
            "SELECT meta_value FROM meta WHERE meta_key=@key;",
            ("key", WirelessGroupedPaymentMetaPrefix + intent.IntentId)) as string;
        var grouped = groupedPayload is null
            ? null
            : UnprotectDranedor<WirelessGroupedPaymentSnapshot>(groupedPayload);
        // Approval is assumed from intent evidence, from a grouped snapshot that is approved,
        // canceling, canceled or has an approval number, or from any VAN transaction row for the
        // intent id.
        var cardApprovalEvidence =
            HasDranedorApprovalEvidence(intent) ||
            grouped is not null && (
                grouped.State is "approved" or "canceling" or "canceled" ||
                !string.IsNullOrEmpty(grouped.ApprovalNumber)) ||
            DranedorScalar(connection, transaction,
                "SELECT 1 FROM van_payment_transaction_rows WHERE order_id=@id LIMIT 1;",
                ("id", intent.IntentId)) is not null;
        // Reasons are checked in order: cancel in progress, approval evidence, leftover cancel
        // state, then a status other than processing or needs-review. An intent in processing with
        // none of these gets an empty message, so the resolution is available.
        var message = cancelState == "canceling" || couponLock || grouped?.State == "canceling"
            ? "카드 취소가 진행 중입니다. 실제 단말의 취소 결과를 확인해 주세요."
            : cardApprovalEvidence
                ? "카드 승인 기록이 있습니다. 미승인으로 종료하지 말고 원승인 전체 취소를 진행해 주세요."
                : cancelState.Length > 0
                    ? "카드 취소 상태가 남아 있어 미승인으로 종료할 수 없습니다."
                    : intent.Status is not ("processing" or "needs-review")
                        ? "이미 처리된 결제 확인 항목입니다."
                        : string.Empty;
        // ResolvedLocally is computed here, but ConfirmDranedorNoCharge does not read it.
        var resolvedLocally = intent.Status == "completed"
            && grouped is not null
            && grouped.State == "approved"
            && grouped.TotalAmount > 0
            && !couponLock
            && cancelState != "canceling"
            && !string.IsNullOrEmpty(grouped.AuthorizationTransactionId);
        // Availability is just an empty message.
        return (message.Length == 0, cardApprovalEvidence, resolvedLocally, message);
    }
}
