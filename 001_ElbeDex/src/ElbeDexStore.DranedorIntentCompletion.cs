/*
 * Commits an approved card subpayment for a dranedor intent and handles the related reservation,
 * reconciliation and staff-request operations. Completion runs in one PostgreSQL transaction under
 * the dranedor lock. It reads the intent, diverts late approvals and replays, and checks the
 * result, paid orders, optional top-up coupon and VAN transaction against the intent. It then
 * writes orders, cash-vault entries, coupon, catalog, VAN row, grouped-payment meta and the
 * completed intent, and releases the reservations. The staff-request methods add, list and
 * acknowledge rows in dranedor_staff_requests, each pending until acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>Transactionally commits one approved subpayment across all its records and reservations.</summary>
    public DranedorIntentRecord CompleteDranedorIntent(string id, string tabletId, DranedorPaymentResult result, IReadOnlyList<ProductOrderRecordSnapshot> paidOrders, VanPaymentTransactionSnapshot vanTransaction, ProductCatalogSnapshot? catalog, DateTime now, TimeCouponSnapshot? timeCoupon = null, ProductOrderRecordSnapshot? timeChargeOrder = null)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // The transaction is disposed without a commit if anything below throws, so a rejected
        // callback leaves none of this method's writes behind.
        using var transaction = connection.BeginTransaction();
        // The intent is read and every write follows after LockDranedor in this same transaction.
        LockDranedor(connection, transaction, timeCoupon);
        var current = ReadDranedorIntent(connection, transaction, id, tabletId);
        // The hash covers the serialized result. It is stored on completion, so a retried callback
        // with an identical result produces the same hash and is treated as a replay.
        var hash = DranedorPolicy.Hash(JsonSerializer.Serialize(result, SerializerOptions));
        // Abandoned intents, or ones flagged as approved after an abort, only record the approval
        // and commit at once. None of the order, coupon or VAN writes below happen for them.
        if (current.Status == "abandoned" || (current.FailureCode == "late-approval-after-abort")) { var preserved = PreserveDranedorLateApproval(connection, transaction, current, result, now); transaction.Commit(); return preserved; }
        if (current.Status == "completed")
        {
            // A completed intent accepts only the identical result again, as a replay; a differing
            // result is a 409 conflict.
            if (current.ResultHash != hash) throw InvalidDranedor("callback-changed", "이 결제에는 다른 승인 결과가 이미 반영되었습니다.", 409);
            // There are no writes on this path; the commit just ends the transaction that holds
            // the dranedor lock.
            transaction.Commit();
            return current with { WasReplay = true };
        }
        // Only intents still processing or under review continue past this point.
        if (current.Status is not ("processing" or "needs-review")) throw InvalidDranedor("not-started", "결제가 시작되지 않았습니다.", 409);
        DranedorPolicy.ValidateResult(current, result);
        ValidateDranedorSources(connection, transaction, current, approved: true);
        // Food sources are kind "food" or any kind starting with "team-" (ordinal,
        // case-sensitive). SingleOrDefault throws if more than one top-up source exists.
        var foods = current.Sources.Where(s => s.Kind == "food" || s.Kind.StartsWith("team-", StringComparison.Ordinal)).ToArray();
        var topup = current.Sources.SingleOrDefault(s => s.Kind == "topup");
        // Paid orders must match food sources one-to-one. The counts and the sets of IDs must be
        // equal, and each order must be prepaid with a total equal to its source amount. Example:
        // sources A=5000 and B=3000 pass with orders A 5000 and B 3000, but fail if B is 2500 or
        // if the orders are A and A.
        if (paidOrders.Count != foods.Length || !paidOrders.Select(o => o.OrderId).ToHashSet(StringComparer.Ordinal).SetEquals(foods.Select(s => s.SourceId))
            || paidOrders.Any(o => !o.IsPrepaid || o.TotalAmount != foods.Single(s => s.SourceId == o.OrderId).Amount)) throw InvalidDranedor("payment-source-mismatch", "반영할 결제 요청이 일치하지 않습니다.", 409);
        // For team intents, every paid order must be of kind team-room.
        if (IsDranedorTeamIntent(current) && paidOrders.Any(o => o.OrderKind != "team-room")) throw InvalidDranedor("payment-source-mismatch", "팀룸 결제 주문을 확인해 주세요.", 409);
        var allOrders = paidOrders.ToList();
        if (topup is not null)
        {
            // A top-up source without a rate plan cannot be checked, so it is rejected.
            var plan = topup.RatePlan ?? throw InvalidDranedor("missing-rate-plan", "충전 상품 정보를 확인해 주세요.", 409);
            // The coupon must be fresh and unused, paid by card, and tied to the top-up. Its ID is
            // the source ID plus "-coupon". Its granted and remaining minutes equal
            // CardMinutes(plan), and its price and the charge order total equal the source amount.
            // Example: source "T1" for 10000 needs coupon "T1-coupon" priced 10000 and order "T1"
            // totalling 10000.
            if (timeCoupon is null || timeChargeOrder is null || timeCoupon.CouponId != topup.SourceId + "-coupon" || timeCoupon.OwnerType != topup.OwnerType || timeCoupon.OwnerId != topup.OwnerId || timeCoupon.PlanId != plan.PlanId || timeCoupon.PlanType != plan.PlanType || timeCoupon.GrantedMinutes != RatePlanPaymentTime.CardMinutes(plan) || timeCoupon.RemainingMinutes != RatePlanPaymentTime.CardMinutes(plan) || timeCoupon.Price != topup.Amount || timeCoupon.UsedMinutes != 0 || timeCoupon.UsedAmount != 0 || timeCoupon.VoidedMinutes != 0 || timeCoupon.VoidedAmount != 0 || timeCoupon.IsPaymentCanceled || VanPaymentMethods.Normalize(timeCoupon.PaymentMethod) != "card" || timeChargeOrder.OrderId != topup.SourceId || timeChargeOrder.OrderKind != "time-charge" || !timeChargeOrder.IsPrepaid || timeChargeOrder.TotalAmount != topup.Amount || timeChargeOrder.TimeChargeOwnerType != topup.OwnerType || timeChargeOrder.TimeChargeOwnerId != topup.OwnerId || timeChargeOrder.TimeChargePlanId != plan.PlanId || timeChargeOrder.TimeChargeMinutes != RatePlanPaymentTime.CardMinutes(plan)) throw InvalidDranedor("topup-mismatch", "충전 시간과 결제 정보를 확인해 주세요.", 409);
            AcquireTimeCouponOwnerLocks(connection, transaction, new TimeCouponSnapshot[] { timeCoupon });
            // An already stored coupon means the top-up was granted before, so the call is
            // rejected and the minutes are not added twice.
            if (LoadTimeCouponForUpdate(connection, transaction, GetCurrentEncryptionKey(), timeCoupon.CouponId) is not null) throw InvalidDranedor("coupon-exists", "이미 충전된 결제입니다.", 409);
            allOrders.Add(timeChargeOrder);
        }
        else if (timeCoupon is not null || timeChargeOrder is not null) throw InvalidDranedor("unexpected-topup", "충전 요청이 없는 결제입니다.", 409);
        // The VAN record must be a successful "authorize" for the intent's amount, with the intent
        // ID as order ID and this tablet as device. Its trace number must equal the intent's
        // terminal transaction ID, and its approval number and provider must match the result.
        if (!vanTransaction.Success || vanTransaction.Amount != current.Amount || vanTransaction.OrderId != current.IntentId || vanTransaction.SourceDeviceId != tabletId || vanTransaction.VanTraceNumber != current.TerminalTransactionId || vanTransaction.ApprovalNumber != result.ApprovalNumber || vanTransaction.ProviderId != result.ProviderId || vanTransaction.Action != "authorize") throw InvalidDranedor("transaction-mismatch", "승인 거래 정보가 일치하지 않습니다.", 409);
        if (!AreProductOrderRowsBackfilled(connection) || !AreVanTransactionRowsBackfilled(connection)) throw InvalidDranedor("storage-not-ready", "결제 저장소 초기화가 필요합니다.", 409);
        var key = GetCurrentEncryptionKey();
        // allOrders holds the paid orders plus any time-charge order; only these IDs are passed
        // for row rewrite.
        UpsertProductOrderRows(connection, transaction, new ProductOrderHistorySnapshot(allOrders), key, forceRewrite: false, rowRewriteOrderIds: allOrders.Select(o => o.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase));
        InsertAuthoritativeCashVaultEntries(connection, transaction, key, allOrders.SelectMany(o => CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(o, now, true, false)));
        // Each data set written here also stamps its last-saved meta key with now in round-trip
        // "O" format.
        if (timeCoupon is not null) { UpsertTimeCoupon(connection, transaction, timeCoupon, key, false); InsertAuthoritativeCashVaultEntries(connection, transaction, key, CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(timeCoupon, now, true)); UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, now.ToString("O", CultureInfo.InvariantCulture)); }
        UpsertMeta(connection, transaction, LastProductOrdersSavedKey, now.ToString("O", CultureInfo.InvariantCulture));
        if (catalog is not null) { RewriteProductCatalog(connection, transaction, catalog, key); UpsertMeta(connection, transaction, LastProductCatalogSavedKey, now.ToString("O", CultureInfo.InvariantCulture)); }
        UpsertVanTransactionRow(connection, transaction, vanTransaction, key);
        UpsertMeta(connection, transaction, LastVanTransactionsSavedKey, now.ToString("O", CultureInfo.InvariantCulture));
        // Every source, the top-up included, becomes a member with its amount and revision. The
        // channel is "wired" only for provider "nice-nvcat" and "wireless" otherwise.
        var grouped = new WirelessGroupedPaymentSnapshot(current.IntentId, current.ClientRequestId, tabletId, "엔플보조결제", "approved", current.Amount, current.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture), current.Sources.Select(s => new WirelessGroupedPaymentMember(s.SourceId, s.Amount, s.Revision)).ToArray(), result.ApprovalNumber, result.ApprovalDate, vanTransaction.TransactionId, result.CardMaskedNumber, result.CardName, result.ProviderId == "nice-nvcat" ? "wired" : "wireless", now.ToString("O", CultureInfo.InvariantCulture));
        // Stored encrypted under the prefix plus intent ID, so each intent has one grouped-payment
        // entry.
        UpsertMeta(connection, transaction, WirelessGroupedPaymentMetaPrefix + current.IntentId, EncryptionServices.Encrypt(JsonSerializer.Serialize(grouped, SerializerOptions), key));
        // The stored ResultHash is what the replay check above compares against; the failure code
        // is cleared.
        var completed = current with { Status = "completed", ResultHash = hash, FailureCode = string.Empty }; WriteDranedorIntent(connection, transaction, completed);
        // A team intent needs its team payment row in state pending; it moves to paid. Any other
        // state throws and rolls back everything above.
        if (IsDranedorTeamIntent(current)) { var paidTeam = ReadDranedorTeamPayment(connection, transaction, id) ?? throw InvalidDranedor("team-payment-missing", "팀룸 결제 준비 내역이 없습니다.", 409); if (paidTeam.State != "pending") throw InvalidDranedor("team-payment-conflict", "팀룸 승인 상태를 확인해 주세요.", 409); WriteDranedorTeamPayment(connection, transaction, paidTeam with { State = "paid", UpdatedAtUtc = now }); }
        // Removing the reservations releases the orders; IsDranedorOrderLocked reports false for
        // them afterwards.
        using (var delete = DranedorCommand(connection, transaction, "DELETE FROM dranedor_reservations WHERE intent_id=@id;", ("id", id))) delete.ExecuteNonQuery();
        AuditDranedor(connection, transaction, "payment-completed", new { current.IntentId, current.TabletId, current.Amount }, now);
        transaction.Commit();
        return completed;
    }

    /// <summary>
    /// Reservations are keyed "order:" plus the order ID.
    /// </summary>
    public bool IsDranedorOrderLocked(string orderId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // Fast path: with no reservation the order is unlocked, and the dranedor lock is not taken.
        if (DranedorScalar(connection, null, "SELECT 1 FROM dranedor_reservations WHERE source_key=@key;", ("key", "order:" + orderId)) is null) return false;
        using (var transaction = connection.BeginTransaction())
        {
            LockDranedor(connection, transaction, null);
            // Expiring prepared intents and releasing stale ones may delete reservations, so the
            // result comes from the query after this commit.
            ExpireDranedorPrepared(connection, transaction, DateTime.UtcNow);
            ReleaseStaleDranedorIntents(connection, transaction, DateTime.UtcNow);
            transaction.Commit();
        }
        return DranedorScalar(connection, null, "SELECT 1 FROM dranedor_reservations WHERE source_key=@key;", ("key", "order:" + orderId)) is not null;
    }

    /// <summary>
    /// Checks with to_regclass that the table exists first, so it reports false before the schema
    /// is created. Unlike the public overload, it runs no expiry pass inside the caller's
    /// transaction.
    /// </summary>
    private static bool IsDranedorOrderLocked(NpgsqlConnection connection, NpgsqlTransaction transaction, string orderId)
        => DranedorScalar(connection, transaction, "SELECT to_regclass('dranedor_reservations') IS NOT NULL;") is true
            && DranedorScalar(connection, transaction, "SELECT 1 FROM dranedor_reservations WHERE source_key=@key;", ("key", "order:" + orderId)) is not null;

    public IReadOnlyList<DranedorReconciliationItem> LoadDranedorReconciliation()
    {
        EnsureDranedorSchema();
        // Lists intents that are processing, under review, canceling or holding a coupon cancel
        // lock, newest first and at most 500.
        using var connection = OpenConnection(); using var command = DranedorCommand(connection, null, """
SELECT i.payload,i.cancel_state, EXISTS(SELECT 1 FROM dranedor_coupon_cancel_locks l WHERE l.group_id=i.intent_id)
FROM dranedor_intents i
WHERE i.state IN ('processing','needs-review')
   OR i.cancel_state='canceling'
   OR EXISTS(SELECT 1 FROM dranedor_coupon_cancel_locks l WHERE l.group_id=i.intent_id)
ORDER BY i.created_at DESC LIMIT 500;
""");
        // All rows are read before any resolution lookup, because the open reader occupies the
        // connection. The shown status becomes "canceling" when the cancel state says so or a
        // coupon cancel lock exists, and is the intent's own status otherwise.
        var rows = new List<(DranedorIntentRecord Intent,string CancelState,bool CouponLock)>(); using (var reader = command.ExecuteReader()) while (reader.Read()) rows.Add((UnprotectDranedor<DranedorIntentRecord>(reader.GetString(0)),reader.GetString(1),reader.GetBoolean(2))); var items=new List<DranedorReconciliationItem>(); foreach(var (intent,cancelState,couponLock) in rows) { var resolution=DranedorNoChargeResolutionAvailability(connection,null,intent,cancelState,couponLock); items.Add(new(intent.IntentId,intent.TabletId,intent.SeatNumber,intent.Amount,cancelState is "canceling" || couponLock?"canceling":intent.Status,intent.CreatedAtUtc,resolution.Available,resolution.CardApprovalEvidence,resolution.ResolvedLocally,resolution.Message)); } return items; }

    public DranedorStaffRequestView AddDranedorStaffRequest(string tabletId, DranedorStaffRequest request, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        // A request needs kind hold or cancel, 1 to 100 request IDs, and a non-null reason of at
        // most 300 characters with no control characters; otherwise it fails with 400.
        if (request.Kind is not ("hold" or "cancel") || request.RequestIds is null or { Count: < 1 or > 100 } || request.Reason is null || request.Reason.Length > 300 || request.Reason.Any(char.IsControl)) throw InvalidDranedor("invalid-staff-request", "요청 내용을 확인해 주세요.", 400);
        using var connection = OpenConnection(); using var transaction = connection.BeginTransaction(); LockDranedor(connection, transaction, null);
        // The seat must be one of the tablet's seats, compared case-insensitively.
        if (!ReadDranedorTablet(connection, transaction, tabletId, true).SeatNumbers.Contains(request.SeatNumber, StringComparer.OrdinalIgnoreCase)) throw InvalidDranedor("seat-out-of-scope", "이 태블릿의 담당 좌석이 아닙니다.", 403);
        // Every listed order must exist and belong to the seat. One failure rejects the whole
        // request before anything is inserted.
        var key = GetCurrentEncryptionKey(); foreach (var orderId in request.RequestIds) { var current = LoadProductOrderForUpdate(connection, transaction, key, orderId); if (current is null || !OrderBelongsToDranedorSeat(current, request.SeatNumber)) throw InvalidDranedor("request-out-of-scope", "선택한 결제 요청을 확인해 주세요.", 403); }
        // The request ID is a new GUID in "N" format, 32 hex digits without hyphens.
        var view = new DranedorStaffRequestView(Guid.NewGuid().ToString("N"), tabletId, request.SeatNumber, request.Kind, "pending", now, request.RequestIds, request.Reason);
        // The payload stores view, request and actor together. LoadDranedorStaffRequests reads back
        // only the "view" property.
        using (var command = DranedorCommand(connection, transaction, "INSERT INTO dranedor_staff_requests(request_id,tablet_id,state,created_at,payload) VALUES(@id,@tablet,'pending',@now,@payload);", ("id", view.RequestId), ("tablet", tabletId), ("now", now), ("payload", ProtectDranedor(new { view, request, actor })))) command.ExecuteNonQuery();
        AuditDranedor(connection, transaction, "staff-requested", new { view.RequestId, tabletId, actor, request.Kind }, now); transaction.Commit(); return view;
    }

    public IReadOnlyList<DranedorStaffRequestView> LoadDranedorStaffRequests()
    {
        EnsureDranedorSchema();
        // Only pending requests are returned, newest first and at most 500.
        using var connection = OpenConnection(); using var command = DranedorCommand(connection, null, "SELECT payload FROM dranedor_staff_requests WHERE state='pending' ORDER BY created_at DESC LIMIT 500;");
        using var reader = command.ExecuteReader(); var rows = new List<DranedorStaffRequestView>();
        while (reader.Read()) using (var document = JsonDocument.Parse(EncryptionServices.Decrypt(reader.GetString(0), GetCurrentEncryptionKey()))) rows.Add(document.RootElement.GetProperty("view").Deserialize<DranedorStaffRequestView>(SerializerOptions) ?? throw InvalidDranedor("state-damaged", "직원 요청을 읽을 수 없습니다.", 409));
        return rows;
    }

    public void AcknowledgeDranedorStaffRequest(string requestId, string actor, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection(); using var transaction = connection.BeginTransaction(); LockDranedor(connection, transaction, null);
        // Only a pending row is updated. A missing or already acknowledged request updates zero
        // rows and fails with 409, so acknowledging twice fails the second time.
        using (var command = DranedorCommand(connection, transaction, "UPDATE dranedor_staff_requests SET state='acknowledged' WHERE request_id=@id AND state='pending';", ("id", requestId))) if (command.ExecuteNonQuery() != 1) throw InvalidDranedor("request-missing", "이미 확인했거나 없는 직원 요청입니다.", 409);
        AuditDranedor(connection, transaction, "staff-request-acknowledged", new { requestId, actor }, now); transaction.Commit();
    }
}
