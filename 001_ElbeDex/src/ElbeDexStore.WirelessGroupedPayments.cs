/*
 * Persistence for grouped wireless payments, kept as encrypted JSON rows in the meta table under a
 * shared key prefix, plus reward-marketing read helpers. SaveWirelessGroupedPayment runs one
 * transaction per save. It compares the stored group state with the caller's expected state and
 * checks the member orders and time coupons that the requested transition touches. It then writes
 * orders, catalog, VAN transaction, cancel requests and the group, mirrors cancel progress into
 * the dranedor tables when they exist, and commits once, so a failed check leaves nothing written.
 * The reward loaders resolve the member first and pass that snapshot to the projection helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Reads the consent history stored under MarketingPrivacyConsentsMetaKey for the given key. A
    /// missing entry, or a blank stored value, yields a source whose snapshot is null rather than
    /// null itself.
    /// </summary>
    private static MarketingPrivacyConsentSource ReadMarketingPrivacyConsentSource(
        NpgsqlConnection connection, NpgsqlTransaction? transaction, string key)
    {
        return ReadVersionedMeta<MarketingPrivacyConsentSource>(connection, transaction, MarketingPrivacyConsentsMetaKey, key, null, value =>
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new MarketingPrivacyConsentSource(null);
            }
            string json;
            // A value that fails to decrypt with the key is treated as plain JSON, so unencrypted
            // stored values are still read.
            try
            {
                json = EncryptionServices.Decrypt(value, key);
            }
            catch
            {
                json = value;
            }
            // The deserialized snapshot may itself be null when the JSON is the literal null.
            return new MarketingPrivacyConsentSource(
                JsonSerializer.Deserialize<MarketingPrivacyConsentHistorySnapshot>(json, SerializerOptions));
        }) ?? new MarketingPrivacyConsentSource(null);
    }

    /// <summary>
    /// Returns every stored group whose meta key starts with the prefix, in reader order.
    /// Decryption or deserialization failures throw, so one unreadable row fails the whole load.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<WirelessGroupedPaymentSnapshot> LoadWirelessGroupedPayments()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key LIKE @prefix;";
        command.Parameters.AddWithValue("prefix", WirelessGroupedPaymentMetaPrefix + '%');
        using var reader = command.ExecuteReader();
        var results = new System.Collections.Generic.List<WirelessGroupedPaymentSnapshot>();
        while (reader.Read())
        {
            var decrypted = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var snapshot = JsonSerializer.Deserialize<WirelessGroupedPaymentSnapshot>(decrypted, SerializerOptions)
                ?? throw new InvalidOperationException("모아 결제 복구 정보를 읽을 수 없습니다.");
            results.Add(snapshot);
        }
        return results;
    }

    /// <summary>
    /// Stores one group transition. expectedState is the state the stored row must have now, or
    /// null for a new group. The pair (expectedState, group.State) selects the checks that run:
    /// approved→canceling reserves coupons, canceling→canceled checks and cancels them,
    /// canceling→approved releases reservations, and reserved or processing targets, like
    /// processing→approved, recheck member revisions. The optional arguments are written in the
    /// same transaction.
    /// </summary>
    public void SaveWirelessGroupedPayment(
        WirelessGroupedPaymentSnapshot group,
        string? expectedState,
        System.Collections.Generic.IReadOnlyList<ProductOrderRecordSnapshot>? orders = null,
        VanPaymentTransactionSnapshot? vanTransaction = null,
        ProductCatalogSnapshot? catalog = null,
        AppPaymentCancelRequestHistorySnapshot? cancelRequests = null,
        bool requireNoApprovalTrace = false,
        System.Collections.Generic.IReadOnlyList<TimeCouponSnapshot>? timeCouponsToCancel = null,
        (string Action, object? Details)? audit = null)
    {
        // A call with requireNoApprovalTrace set, or a processing→released transition, is always
        // rejected before any connection is opened.
        if (requireNoApprovalTrace || (expectedState == "processing" && group.State == "released"))
        {
            throw new InvalidOperationException("시작된 결제의 확정 미승인 종료를 검증할 수 없어 잠금을 해제할 수 없습니다.");
        }
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        // Both backfill markers must be set first, because the reads below query
        // product_order_history_rows and van transaction rows directly and would otherwise miss
        // orders. The dranedor schema is only ensured when dranedor_intents already exists.
        if (!AreProductOrderRowsBackfilled(connection) || !AreVanTransactionRowsBackfilled(connection)) { throw new InvalidOperationException("모아 결제 저장소 초기화를 확인해 주세요."); } if ((DranedorScalar(connection, null, "SELECT to_regclass('dranedor_intents') IS NOT NULL;")) is bool has && has) { EnsureDranedorSchema(); }
        using var transaction = connection.BeginTransaction();
        var couponsToCancel = new System.Collections.Generic.List<TimeCouponSnapshot>();
        // approved→canceling: gathers the coupon of each time-charge member. Members whose order
        // row is missing or is not time-charge are skipped, since a null order fails the kind
        // test.
        if (expectedState == "approved" && group.State == "canceling")
        {
            foreach (var member in group.Members)
            {
                ProductOrderRecordSnapshot? order;
                using (var orderCommand = connection.CreateCommand())
                {
                    orderCommand.Transaction = transaction;
                    orderCommand.CommandText = "SELECT payload FROM product_order_history_rows WHERE order_id=@id;";
                    orderCommand.Parameters.AddWithValue("id", member.OrderId);
                    order = orderCommand.ExecuteScalar() is string encryptedOrder
                        ? JsonSerializer.Deserialize<ProductOrderRecordSnapshot>(EncryptionServices.Decrypt(encryptedOrder, encryptionKey), SerializerOptions)
                        : null;
                }
                if (order?.OrderKind != "time-charge")
                {
                    continue;
                }
                using var couponCommand = connection.CreateCommand();
                couponCommand.Transaction = transaction;
                couponCommand.CommandText = "SELECT payload FROM time_coupons WHERE row_key=@id;";
                // The coupon row key is the order id plus "-coupon", e.g. order "T17" maps to
                // "T17-coupon"; a time-charge order without that coupon stops the save.
                couponCommand.Parameters.AddWithValue("id", order.OrderId + "-coupon");
                var encryptedCoupon = couponCommand.ExecuteScalar() as string;
                var coupon = encryptedCoupon is null
                    ? null
                    : JsonSerializer.Deserialize<TimeCouponSnapshot>(EncryptionServices.Decrypt(encryptedCoupon, encryptionKey), SerializerOptions);
                if (coupon is null)
                {
                    throw new InvalidOperationException("충전 취소 대상 이용권을 찾을 수 없습니다.");
                }
                couponsToCancel.Add(coupon);
            }
        }
        // Locks are taken in one call, covering the grouped payment scope, the dranedor scope and
        // the owner of every coupon about to be canceled. This serializes this save against other
        // final settlements for the same coupon owners before any coupon row is locked for update.
        AcquireFinalSettlementCommitLocks(connection, transaction,
            new[] { "wireless-grouped-payments", "dranedor" }.Concat((timeCouponsToCancel ?? Array.Empty<TimeCouponSnapshot>()).Concat(couponsToCancel).Select(coupon => CreateFinalSettlementOwnerLockKey(coupon.OwnerType, coupon.OwnerId))));
        // Each gathered coupon is reloaded after the owner locks. Record equality with the earlier
        // read rejects any change made in between. The coupon must also still be unused, and its
        // owner must have no assigned seat.
        foreach (var coupon in couponsToCancel)
        {
            var current = LoadTimeCouponForUpdate(connection, transaction, encryptionKey, coupon.CouponId);
            if (current != coupon || !IsUnusedDranedorTimeCoupon(current))
            {
                throw new InvalidOperationException("이미 사용되었거나 변경된 충전 시간은 승인 취소를 시작할 수 없습니다.");
            }
            if (HasAssignedDranedorCouponOwnerSeat(connection, transaction, encryptionKey, coupon.OwnerType, coupon.OwnerId))
            {
                throw new InvalidOperationException("이용 중인 좌석의 충전 승인은 취소할 수 없습니다. 로그아웃 후 다시 확인해 주세요.");
            }
            using var reserveCommand = connection.CreateCommand();
            reserveCommand.Transaction = transaction;
            // The reservation row marks the coupon as being canceled by this group. If the insert
            // hits a conflict it affects zero rows and the save fails instead of reserving twice.
            reserveCommand.CommandText = "INSERT INTO dranedor_coupon_cancel_locks(coupon_id,group_id) VALUES(@id,@group) ON CONFLICT DO NOTHING;";
            reserveCommand.Parameters.AddWithValue("id", coupon.CouponId);
            reserveCommand.Parameters.AddWithValue("group", group.GroupId);
            if (reserveCommand.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("이미 승인 취소를 진행 중인 충전 이용권입니다.");
            }
        }
        // A new group, where no state is expected yet, must not overlap any order that is locked
        // by a dranedor tablet or held by another grouped payment still in a locking state. Order
        // ids are compared ignoring case.
        if (expectedState is null)
        {
            foreach (var member in group.Members)
            {
                if (IsDranedorOrderLocked(connection, transaction, member.OrderId)) throw new InvalidOperationException("선택한 주문은 보조결제 태블릿에서 결제를 진행 중입니다.");
            }
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT meta_value FROM meta WHERE meta_key LIKE @prefix;";
            command.Parameters.AddWithValue("prefix", WirelessGroupedPaymentMetaPrefix + '%');
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var decrypted = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
                var existing = JsonSerializer.Deserialize<WirelessGroupedPaymentSnapshot>(decrypted, SerializerOptions)
                    ?? throw new InvalidOperationException("모아 결제 복구 정보를 읽을 수 없습니다.");
                // Only existing groups that the policy says still lock their orders are compared;
                // finished or released groups may share orders with the new one.
                if (!WirelessGroupedPaymentPolicy.LocksOrder(existing)) continue;
                if (existing.Members.Any(member => group.Members.Any(candidate =>
                        candidate.OrderId.Equals(member.OrderId, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new InvalidOperationException("선택한 주문은 다른 단말에서 모아 결제를 진행 중입니다.");
                }
            }
        }
        // Members are visited sorted by order id, ignoring case, so concurrent saves load the same
        // orders in the same sequence. Each order must still exist, still be eligible, and carry
        // the Revision recorded in the member when the group was built.
        if (group.State is "reserved" or "processing" || expectedState == "processing" && group.State == "approved")
        {
            foreach (var expected in group.Members.OrderBy(member => member.OrderId, StringComparer.OrdinalIgnoreCase))
            {
                var current = LoadProductOrderForUpdate(connection, transaction, encryptionKey, expected.OrderId);
                if (current is null || !WirelessGroupedPaymentPolicy.IsEligible(current)
                    || WirelessGroupedPaymentPolicy.Revision(current) != expected.Revision)
                {
                    throw new InvalidOperationException("선택한 주문이 변경되었습니다. 주문목록을 새로 확인해 주세요.");
                }
            }
        }
        // canceling→canceled: each original order must still be an uncanceled prepaid order in
        // selling or completed status with the member's amount. A time-charge order also needs its
        // "-coupon" entry in timeCouponsToCancel.
        if (expectedState == "canceling" && group.State == "canceled")
        {
            foreach (var expected in group.Members.OrderBy(member => member.OrderId, StringComparer.OrdinalIgnoreCase))
            {
                var current = LoadProductOrderForUpdate(connection, transaction, encryptionKey, expected.OrderId);
                if (current is null
                    || current.TotalAmount != expected.Amount
                    || !current.IsPrepaid
                    || current.Status is not ("selling" or "completed")
                    || !string.IsNullOrWhiteSpace(current.CancellationType))
                {
                    throw new InvalidOperationException("모아 결제 원주문의 결제 상태가 변경되어 전체 취소 반영을 중단했습니다. 원승인 기록을 확인해 주세요.");
                }
                if (current.OrderKind == "time-charge"
                    && !(timeCouponsToCancel ?? Array.Empty<TimeCouponSnapshot>())
                        .Any(coupon => coupon.CouponId == current.OrderId + "-coupon"))
                {
                    throw new InvalidOperationException("충전 쿠폰을 함께 취소하지 않는 결제 취소는 반영할 수 없습니다.");
                }
            }
        }
        // Coupon cancellation is accepted only on canceling→canceled and for at most one coupon
        // per save.
        if (timeCouponsToCancel is { Count: > 0 })
        {
            if (expectedState != "canceling" || group.State != "canceled" || timeCouponsToCancel.Count > 1
                || timeCouponsToCancel.Select(coupon => coupon.CouponId)
                    .Distinct(StringComparer.Ordinal).Count() != timeCouponsToCancel.Count)
            {
                throw new InvalidOperationException("충전 취소 상태를 확인해 주세요.");
            }
            foreach (var canceled in timeCouponsToCancel)
            {
                var current = LoadTimeCouponForUpdate(connection, transaction, encryptionKey, canceled.CouponId);
                // The matching order comes from the orders argument, not the database;
                // SingleOrDefault throws if two passed orders map to the same coupon id.
                var order = orders?.SingleOrDefault(candidate => candidate.OrderId + "-coupon" == canceled.CouponId);
                // The stored coupon must still match the order's owner, plan and price and be
                // completely unused. The passed coupon must be marked canceled, carry a
                // MutationVersion exactly one higher (stored 4 means passed 5), and equal the
                // stored coupon once those three fields are reset.
                if (current is null || order is null || order.OrderKind != "time-charge"
                    || current.OwnerType != order.TimeChargeOwnerType
                    || current.OwnerId != order.TimeChargeOwnerId
                    || current.PlanId != order.TimeChargePlanId
                    || current.Price != order.TotalAmount
                    || current.IsPaymentCanceled || current.UsedMinutes != 0
                    || current.UsedAmount != 0 || current.VoidedMinutes != 0
                    || current.VoidedAmount != 0 || !string.IsNullOrWhiteSpace(current.LastUsedAtLocal)
                    || current.RemainingMinutes != current.GrantedMinutes || current.RemainingSecondsRemainder != 0
                    || !canceled.IsPaymentCanceled || canceled.MutationVersion != current.MutationVersion + 1
                    || canceled with
                    {
                        IsPaymentCanceled = false, PaymentCanceledAtUtc = current.PaymentCanceledAtUtc,
                        MutationVersion = current.MutationVersion
                    } != current)
                {
                    throw new InvalidOperationException("이미 사용되었거나 변경된 충전 시간은 전체 취소로 반영할 수 없습니다. 카운터에서 확인해 주세요.");
                }
                using (var release = connection.CreateCommand())
                {
                    release.Transaction = transaction;
                    // Deleting the reservation must remove exactly one row, so a coupon not
                    // reserved by this group under approved→canceling cannot be canceled here.
                    release.CommandText = "DELETE FROM dranedor_coupon_cancel_locks WHERE coupon_id=@id AND group_id=@group;";
                    release.Parameters.AddWithValue("id", canceled.CouponId);
                    release.Parameters.AddWithValue("group", group.GroupId);
                    if (release.ExecuteNonQuery() != 1) throw new InvalidOperationException("충전 취소 잠금을 확인할 수 없습니다.");
                }
                UpsertTimeCoupon(connection, transaction, canceled, encryptionKey);
                InsertAuthoritativeCashVaultEntries(connection, transaction, encryptionKey,
                    CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(canceled, DateTime.UtcNow));
            }
            UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        var key = WirelessGroupedPaymentMetaPrefix + group.GroupId;
        using (var currentCommand = connection.CreateCommand())
        {
            currentCommand.Transaction = transaction;
            // The group row is read with FOR UPDATE so that a second save of the same group waits
            // here until this transaction ends.
            currentCommand.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            currentCommand.Parameters.AddWithValue("key", key);
            var encrypted = currentCommand.ExecuteScalar() as string;
            var current = encrypted is null ? null : JsonSerializer.Deserialize<WirelessGroupedPaymentSnapshot>(
                EncryptionServices.Decrypt(encrypted, encryptionKey), SerializerOptions);
            // For a new group no row may exist yet. Otherwise the stored state must equal
            // expectedState; a missing row fails too because null never equals a non-null expected
            // state. This check blocks repeated approvals of the same group.
            if (expectedState is null ? current is not null : current?.State != expectedState)
            {
                throw new InvalidOperationException("모아 결제 상태가 변경되었습니다. 중복 승인을 진행하지 않습니다.");
            }
        }
        if (orders is { Count: > 0 })
        {
            // Only the ids of the passed orders are given as the set to upsert, compared ignoring
            // case; cash vault entries are built for each passed order.
            UpsertProductOrderRows(connection, transaction, new ProductOrderHistorySnapshot(orders), encryptionKey,
                false, orders.Select(order => order.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase));
            InsertAuthoritativeCashVaultEntries(connection, transaction, encryptionKey,
                orders.SelectMany(order => CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(order, DateTime.UtcNow)));
            UpsertMeta(connection, transaction, LastProductOrdersSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        if (catalog is not null)
        {
            RewriteProductCatalog(connection, transaction, catalog, encryptionKey);
            UpsertMeta(connection, transaction, LastProductCatalogSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        if (vanTransaction is not null)
        {
            UpsertVanTransactionRow(connection, transaction, vanTransaction, encryptionKey);
            UpsertMeta(connection, transaction, LastVanTransactionsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        if (cancelRequests is not null)
        {
            RewriteAppPaymentCancelRequestHistory(connection, transaction, cancelRequests, encryptionKey);
        }
        // The group is written last among the payment data, encrypted with the same key as the
        // rows read above.
        UpsertMeta(connection, transaction, key, EncryptionServices.Encrypt(
            JsonSerializer.Serialize(group, SerializerOptions), encryptionKey));
        // The cancel state is mirrored into dranedor_intents only when that table exists, so
        // installs without dranedor tables still save.
        if ((expectedState == "approved" && group.State == "canceling")
            || (expectedState == "canceling" && group.State == "canceled"))
        {
            if ((DranedorScalar(connection, transaction, "SELECT to_regclass('dranedor_intents') IS NOT NULL;")) is bool hasIntent && hasIntent)
            { using var sync = DranedorCommand(connection, transaction, "UPDATE dranedor_intents SET cancel_state=@state WHERE intent_id=@id;", ("state", group.State), ("id", group.GroupId)); sync.ExecuteNonQuery(); }
        }
        // canceling→approved undoes a cancel start: the intent's cancel_state is cleared and every
        // coupon reservation held by this group is dropped, again only when dranedor_intents
        // exists.
        if (expectedState == "canceling" && group.State == "approved")
        {
            if ((DranedorScalar(connection, transaction, "SELECT to_regclass('dranedor_intents') IS NOT NULL;")) is bool hasIntent && hasIntent)
            { using var clear = DranedorCommand(connection, transaction, "UPDATE dranedor_intents SET cancel_state='' WHERE intent_id=@id;", ("id", group.GroupId)); clear.ExecuteNonQuery();
              using var locks = DranedorCommand(connection, transaction, "DELETE FROM dranedor_coupon_cancel_locks WHERE group_id=@id;", ("id", group.GroupId)); locks.ExecuteNonQuery(); }
        }
        // When a team payment exists for this group id, the transition must match its refund
        // stage: refund-sent becomes refunding, refunding becomes refunded or returns to
        // refund-sent. Any other pairing throws the 409 conflict, including non-cancel transitions
        // such as reserved→processing.
        if ((DranedorScalar(connection, transaction, "SELECT to_regclass('dranedor_team_payments') IS NOT NULL;")) is bool hasTeam && hasTeam
            && ReadDranedorTeamPayment(connection, transaction, group.GroupId) is { } team)
        {
            var intentState = (expectedState, group.State) switch
            {
                ("approved", "canceling") when team.State == "refund-sent" => "refunding",
                ("canceling", "canceled") when team.State == "refunding" => "refunded",
                ("canceling", "approved") when team.State == "refunding" => "refund-sent",
                _ => null,
            } ?? throw InvalidDranedor("team-payment-conflict", "팀룸 결제 처리 상태를 다시 확인해 주세요.", 409);
            WriteDranedorTeamPayment(connection, transaction, team with { State = intentState, UpdatedAtUtc = DateTime.UtcNow });
        }
        // The audit entry is written inside the same transaction, so it is stored only when the
        // save commits.
        if (audit is { } entry) AuditDranedor(connection, transaction, entry.Action, entry.Details, DateTime.UtcNow);
        // Nothing above is persisted until this commit; any earlier throw disposes the transaction
        // uncommitted and the changes are rolled back.
        transaction.Commit();
    }

    /// <summary>
    /// Same unused-coupon test applied to the stored coupon at cancel start; a null coupon counts
    /// as not unused.
    /// </summary>
    private static bool IsUnusedDranedorTimeCoupon(TimeCouponSnapshot? coupon) =>
        coupon is not null
        && !coupon.IsPaymentCanceled
        && coupon.UsedMinutes == 0
        && coupon.UsedAmount == 0
        && coupon.VoidedMinutes == 0
        && coupon.VoidedAmount == 0
        && string.IsNullOrWhiteSpace(coupon.LastUsedAtLocal)
        && coupon.RemainingMinutes == coupon.GrantedMinutes
        && coupon.RemainingSecondsRemainder == 0;

    /// <summary>
    /// Login banners are projected from the operational state alone, with no member context.
    /// </summary>
    public IReadOnlyList<RewardMarketingCampaignPublication> LoadRewardMarketingLoginBanners(DateTime nowUtc)
    {
        var operationalState = LoadRewardMarketingOperationalState();
        return RewardMarketingPublication.ProjectLoginBanners(operationalState, nowUtc);
    }

    public IReadOnlyList<RewardMarketingCampaignPublication> LoadRewardMarketingPublications(
        string memberId, DateTime nowUtc, string channel)
    {
        // The member is loaded before EnsureCreated and the store connection are used.
        var member = LoadMember(memberId);
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        // Only the member's part of the reward document is read, with the observations and logs
        // sections named as well.
        var rewardsRoot = ReadRewardHistoryDocument(
            connection, null, encryptionKey, RewardMarketingMetaKey, "reward", RewardMarketingRules.CreateState(),
            RewardHistorySections, new[] { "observations", "logs" }, memberId);
        // Takes the latest consent time among this member's granted, unrevoked records, matching
        // member ids ignoring case. A null record list is treated as empty, and with no such
        // record Max returns null.
        var marketingConsentedAtUtc = (LoadMarketingPrivacyConsentHistory().Records
                ?? Array.Empty<MarketingPrivacyConsentRecordSnapshot>())
            .Where(row => string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase)
                          && row.Status == "granted" && string.IsNullOrWhiteSpace(row.RevokedAtUtc))
            .Select(row => (DateTime?)RewardMarketingRules.Utc(row.ConsentedAtUtc))
            .Max();
        return RewardMarketingPublication.Project(rewardsRoot, member, nowUtc, channel, marketingConsentedAtUtc);
    }

    public IReadOnlyList<RewardMarketingCampaignPublication> LoadRewardMarketingAllChannelPublications(
        string memberId, DateTime nowUtc)
    {
        // A blank member id returns an empty list without loading anything.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return Array.Empty<RewardMarketingCampaignPublication>();
        }
        var member = LoadMember(memberId);
        return LoadRewardMarketingAllChannelPublicationsCore(memberId, nowUtc, member);
    }

    public (
        MemberProfileSnapshot? Member,
        IReadOnlyList<RewardMarketingCampaignPublication> Publications,
        IReadOnlyList<RewardDiscountCouponSnapshot> Coupons)
        LoadRewardMarketingMemberViewInputs(string memberId, DateTime nowUtc)
    {
        // A blank member id yields a null member and two empty lists without touching storage.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return (
                null,
                Array.Empty<RewardMarketingCampaignPublication>(),
                Array.Empty<RewardDiscountCouponSnapshot>());
        }

        // The member is loaded once and shared by both loaders, so publications and coupons use
        // the same member snapshot.
        var member = LoadMember(memberId);
        var publications = LoadRewardMarketingAllChannelPublicationsCore(memberId, nowUtc, member);
        var coupons = LoadRewardDiscountCouponsCore(memberId, nowUtc, false, member);
        return (member, publications, coupons);
    }
}
