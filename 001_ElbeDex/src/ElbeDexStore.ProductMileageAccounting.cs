/*
 * Handles product-mileage accounting inside one PostgreSQL transaction: granting and revoking
 * mileage for members, deducting it for product orders, and refunding it when an order total drops
 * or the order is canceled. Grant changes and order accounting first take the reward-marketing
 * transaction lock. They then read the member's ledger of grants and payments and load the member
 * row, checking that its stored balance equals the balance the ledger yields. Next they change
 * copies of the grant and payment lists, save the recomputed balance, insert an operation log and
 * write the ledger back, all on the same connection and transaction. Payments draw from grants
 * oldest first, and refunds walk a payment's deductions in reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Npgsql;

namespace ElbeDex
{
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Loads the member row that a mileage change will rewrite and returns its row key and sort
        /// order so SaveProductMileageBalance can write it back in place. It throws a conflict
        /// unless the member exists, belongs to the requested id and has a stored balance that
        /// agrees with the ledger.
        /// </summary>
        private static (MemberProfileSnapshot Member, string RowKey, int SortOrder) LoadProductMileageMemberForUpdate(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string memberId,
            ProductMileageLedgerSnapshot ledger)
        {
            // A member whose purge is already due at the current UTC time is treated exactly like
            // one that could not be loaded.
            if (!TryLoadMemberForMileageTransactionUpdate(
                    connection,
                    transaction,
                    key,
                    memberId,
                    out MemberProfileSnapshot member,
                    out string rowKey,
                    out int sortOrder,
                    out _)
                || MemberDeletionPolicy.IsPurgeDue(member, DateTime.UtcNow))
            {
                throw new ProductMileageConflictException("상품마일리지를 처리할 회원을 찾을 수 없습니다.");
            }
            // Rejects a loaded profile whose id does not match the requested member under
            // SameProductMileageMember, so a row found under another identity is never charged or
            // credited.
            if (!SameProductMileageMember(member.MemberId, memberId))
            {
                throw new ProductMileageConflictException("상품마일리지 회원 정보가 저장된 계정과 일치하지 않습니다. 회원 정보를 확인해 주세요.");
            }
            // Consistency gate: for example, a stored balance of 5,000 against a ledger-derived
            // 4,000 throws here, so no grant, payment or refund is applied on top of a balance
            // that has drifted from the ledger.
            if (member.ProductMileageBalance != ProductMileageBalance(ledger, member.MemberId))
            {
                throw new ProductMileageConflictException("상품마일리지 잔액과 원장이 일치하지 않습니다. 다시 조회해 주세요.");
            }
            return (member, rowKey, sortOrder);
        }
        private static MemberProfileSnapshot SaveProductMileageBalance(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            MemberProfileSnapshot member,
            string rowKey,
            int sortOrder,
            ProductMileageLedgerSnapshot ledger,
            DateTime nowUtc)
        {
            // Looks the member up again by id. The fourth out value is the key of the row
            // currently stored for that member, and a blank key skips the delete.
            if (TryLoadMemberForMileageTransactionUpdate(
                    connection,
                    transaction,
                    key,
                    member.MemberId,
                    out _,
                    out _,
                    out _,
                    out string oldRowKey) && !string.IsNullOrWhiteSpace(oldRowKey))
            {
                using NpgsqlCommand deleteOld = connection.CreateCommand();
                // The delete joins the caller's transaction, so it rolls back together with the
                // upsert if anything later throws.
                deleteOld.Transaction = transaction;
                deleteOld.CommandText = "DELETE FROM members WHERE row_key=@id;";
                deleteOld.Parameters.AddWithValue("id", oldRowKey);
                // The delete runs before the upsert below, so when oldRowKey equals rowKey the row
                // is removed and then written fresh rather than duplicated.
                _ = deleteOld.ExecuteNonQuery();
            }
            // MemberId is set to rowKey for storage, while the balance is still computed from the
            // ledger using the original member.MemberId.
            MemberProfileSnapshot saved = member with { MemberId = rowKey, ProductMileageBalance = ProductMileageBalance(ledger, member.MemberId) };
            UpsertMember(connection, transaction, NormalizeMemberForStorage(saved), key, rowKey, sortOrder, nowUtc);
            // The last-saved marker uses the round-trip "O" format with the invariant culture, so
            // the text does not depend on the server's locale.
            UpsertMeta(connection, transaction, LastMembersSavedKey, nowUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            return saved;
        }
        /// <summary>
        /// Grants mileage to a member, or revokes a grant when revoke is true. Both actions are
        /// idempotent per grantId: repeating a grant, or revoking an already revoked grant, returns
        /// the member unchanged and writes nothing.
        /// </summary>
        private static MemberProfileSnapshot ChangeProductMileageGrant(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string memberId,
            string grantId,
            int amount,
            string title,
            string detail,
            DateTime nowUtc,
            bool revoke)
        {
            // Both actions need a positive amount and a non-blank grant id, because the id is the
            // key that makes repeated calls idempotent.
            if (amount <= 0 || string.IsNullOrWhiteSpace(grantId)) throw new ArgumentException("상품마일리지 지급 정보가 올바르지 않습니다.");
            // The lock is taken before any read, so the ledger read, the balance check and the
            // writes below all happen while it is held.
            AcquireRewardMarketingTransactionLock(connection, transaction);
            ProductMileageLedgerSnapshot ledger = ReadProductMileageGrantLedger(connection, transaction, key, memberId, grantId);
            (MemberProfileSnapshot member, string rowKey, int sortOrder) = LoadProductMileageMemberForUpdate(connection, transaction, key, memberId, ledger);
            // Blocked or deletion-requested members cannot receive new mileage, but revocation is
            // still allowed for them.
            if (!revoke && (member.IsLoginBlocked || MemberDeletionPolicy.IsDeletionRequested(member)))
            {
                throw new ProductMileageConflictException("탈퇴 대기 또는 로그인 차단 회원에게 상품마일리지를 지급할 수 없습니다.");
            }
            List<ProductMileageGrantSnapshot> grants = ledger.Grants.ToList();
            // Grant ids are matched with ordinal, case-sensitive equality.
            int index = grants.FindIndex(grant => grant.GrantId == grantId);
            if (index >= 0)
            {
                ProductMileageGrantSnapshot existing = grants[index];
                // An existing grant id may only be reused for the same member with the same
                // original amount, and only while its member-deleted flag is clear. Anything else
                // means the id belongs to a different grant.
                if (!SameProductMileageMember(existing.MemberId, memberId) || existing.OriginalAmount != amount || existing.IsMemberDeleted)
                {
                    throw new ProductMileageConflictException("다른 지급에 사용한 상품마일리지 번호입니다.");
                }
                // Granting again under an existing id is a no-op unless that grant was already
                // revoked, in which case it cannot be granted again.
                if (!revoke)
                {
                    if (existing.IsRevoked) throw new ProductMileageConflictException("회수된 상품마일리지는 다시 지급할 수 없습니다.");
                    return member;
                }
                if (existing.IsRevoked) return member;
                // Only a fully unused grant can be revoked. For example, a 3,000 grant with 1,000
                // already spent has 2,000 remaining, which is not 3,000, so it throws and asks for
                // the order to be canceled first.
                if (existing.RemainingAmount != amount)
                {
                    throw new ProductMileageConflictException("지급한 상품마일리지를 이미 사용하여 회수할 수 없습니다. 먼저 주문을 취소해 주세요.");
                }
                // Revocation zeroes the remaining amount, so the balance recomputed from the
                // ledger drops by the full grant.
                grants[index] = existing with { RemainingAmount = 0, IsRevoked = true };
            }
            else
            {
                if (revoke) throw new ProductMileageConflictException("지급한 상품마일리지 원장을 찾을 수 없습니다.");
                // A new grant starts with remaining equal to original and both flags false. Its
                // CreatedAtUtc text is the first sort key when payments later choose which grants
                // to draw from.
                grants.Add(new ProductMileageGrantSnapshot(grantId, memberId, amount, amount, nowUtc.ToString("O"), title, detail, false, false));
            }
            ledger = ledger with { Grants = grants };
            // The balance is saved from the updated ledger, so the member row already reflects
            // this grant or revocation before the log and ledger are written.
            MemberProfileSnapshot saved = SaveProductMileageBalance(connection, transaction, key, member, rowKey, sortOrder, ledger, nowUtc);
            // The log id is built from "r" or "g" plus the grant id, and the logged amount is the
            // positive grant amount for both actions.
            InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(
                ProductMileageLogId(revoke ? "r" : "g", grantId), "product-mileage", "server", "-", memberId, member.MemberName,
                revoke ? "상품마일리지 보상 회수" : "상품마일리지 보상 지급",
                $"{title} / {detail} / {amount:N0}원 / 잔액 {saved.ProductMileageBalance:N0}원", amount, nowUtc.ToString("O")));
            WriteProductMileageLedger(connection, transaction, key, ledger, memberId);
            return saved;
        }
        /// <summary>
        /// Returns the grant and payment ledger for one member, and first makes sure grantId is not
        /// already owned by a different member. How it reads depends on whether the row-per-record
        /// meta marker is present.
        /// </summary>
        private static ProductMileageLedgerSnapshot ReadProductMileageGrantLedger(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string memberId,
            string grantId)
        {
            // Without the marker, the whole ledger is read, the other-owner check is done in
            // memory, and the result is filtered down to this member's grants and payments.
            if (!HasRewardHistoryMeta(connection, transaction, "productMileage.ledger.v1.rows.v2"))
            {
                ProductMileageLedgerSnapshot legacy = ReadProductMileageLedger(connection, transaction, key);
                // Every grant and payment row read is added to the financial-rows counter.
                _productMileageFinancialRowsRead.Value += legacy.Grants.Count + legacy.Payments.Count;
                ProductMileageGrantSnapshot? existingGrant = legacy.Grants.FirstOrDefault(grant => grant.GrantId == grantId);
                if (existingGrant is not null && !SameProductMileageMember(existingGrant.MemberId, memberId))
                {
                    throw new ProductMileageConflictException("다른 지급에 사용한 상품마일리지 번호입니다.");
                }
                return new ProductMileageLedgerSnapshot(
                    legacy.Grants.Where(grant => SameProductMileageMember(grant.MemberId, memberId)).ToArray(),
                    legacy.Payments.Where(payment => SameProductMileageMember(payment.MemberId, memberId)).ToArray());
            }

            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // With the marker, only the single grant row whose record_id exactly equals
                // grantId is fetched.
                command.CommandText = @"SELECT record_id,member_id,payload FROM pccafe_reward_history_v2 WHERE area='product-mileage' AND section='grants' AND record_id=@id;";
                command.Parameters.AddWithValue("id", grantId);
                using NpgsqlDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // The payload is decrypted with key and deserialized. A null result counts as
                    // corrupted data.
                    ProductMileageGrantSnapshot grant = JsonSerializer.Deserialize<ProductMileageGrantSnapshot>(
                        EncryptionServices.Decrypt(reader.GetString(2), key), SerializerOptions)
                        ?? throw new InvalidDataException("상품마일리지 지급 이력이 손상되었습니다.");
                    _productMileageFinancialRowsRead.Value++;
                    // The decrypted payload must agree with the row's own record_id and member_id
                    // columns. A mismatch means the stored row is inconsistent, which is reported
                    // as invalid data rather than a conflict.
                    if (grant.GrantId != reader.GetString(0) || !SameProductMileageMember(grant.MemberId, reader.GetString(1)))
                    {
                        throw new InvalidDataException("상품마일리지 지급 이력의 소유자 또는 거래 번호가 일치하지 않습니다.");
                    }
                    if (!SameProductMileageMember(grant.MemberId, memberId))
                    {
                        throw new ProductMileageConflictException("다른 지급에 사용한 상품마일리지 번호입니다.");
                    }
                }
            }
            // When no row exists for grantId, or the row belongs to this member, the member's own
            // ledger is returned.
            return ReadProductMileageLedger(connection, transaction, key, memberId);
        }
        /// <summary>
        /// Throws a conflict unless this member owns a grant with the given id that is neither
        /// member-deleted nor revoked and is still fully unused at exactly the given amount. It
        /// reads the full ledger and changes nothing.
        /// </summary>
        private static void ValidateProductMileageGrantRevocation(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string memberId,
            string grantId,
            int amount)
        {
            ProductMileageGrantSnapshot? grant = ReadProductMileageLedger(connection, transaction, key).Grants
                .FirstOrDefault(existing => existing.GrantId == grantId
                    && SameProductMileageMember(existing.MemberId, memberId));
            if (grant is null || grant.IsMemberDeleted || grant.IsRevoked || grant.OriginalAmount != amount || grant.RemainingAmount != amount)
            {
                throw new ProductMileageConflictException("원 결제의 상품마일리지 보상을 이미 사용하여 취소할 수 없습니다. 먼저 주문을 취소해 주세요.");
            }
        }
        /// <summary>
        /// Reconciles an order's product-mileage payment between its previous and next state and
        /// returns next stamped with the payment fields. There are three outcomes: no mileage,
        /// where the fields are zeroed; a new payment, where grants are deducted; or an existing
        /// payment, where any newly required refund is restored to grants.
        /// </summary>
        internal static ProductOrderRecordSnapshot ApplyProductMileageOrderAccounting(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            ProductOrderRecordSnapshot? previous,
            ProductOrderRecordSnapshot next,
            DateTime nowUtc)
        {
            // A negative usage amount is rejected before the lock is taken.
            if (next.ProductMileageUsedAmount < 0) throw new ProductMileageConflictException("상품마일리지 사용 금액이 올바르지 않습니다.");
            AcquireRewardMarketingTransactionLock(connection, transaction);
            ProductMileageLedgerSnapshot ledger;
            if (HasRewardHistoryMeta(connection, transaction, "productMileage.ledger.v1.rows.v2"))
            {
                string? paymentMemberId = FindProductMileagePaymentOwner(connection, transaction, next.OrderId);
                // No payment row and no requested usage means the order does not use mileage. If
                // the previous state did use some, the payment record is missing, which is a
                // conflict.
                if (paymentMemberId is null && next.ProductMileageUsedAmount == 0)
                {
                    if ((previous?.ProductMileageUsedAmount ?? 0) > 0)
                    {
                        throw new ProductMileageConflictException("상품마일리지 결제 원장을 찾을 수 없습니다.");
                    }
                    return StampProductMileagePayment(next, null);
                }
                // An existing payment's recorded owner takes precedence over the order's current
                // member when choosing whose ledger to read.
                string paymentMember = paymentMemberId ?? next.OrderedByMemberId;
                if (string.IsNullOrWhiteSpace(paymentMember))
                {
                    throw new ProductMileageConflictException("상품마일리지를 사용할 회원을 선택해 주세요.");
                }
                ledger = ReadProductMileageLedger(connection, transaction, key, paymentMember);
            }
            else
            {
                // Without the marker, the full ledger is read and filtered to the payment's owner,
                // or to the ordering member when no payment exists.
                ledger = ReadProductMileageLedger(connection, transaction, key);
                _productMileageFinancialRowsRead.Value += ledger.Grants.Count + ledger.Payments.Count;
                string owner = ledger.Payments.FirstOrDefault(p => string.Equals(p.OrderId, next.OrderId, StringComparison.OrdinalIgnoreCase))?.MemberId
                    ?? next.OrderedByMemberId;
                ledger = new ProductMileageLedgerSnapshot(
                    ledger.Grants.Where(g => SameProductMileageMember(g.MemberId, owner)).ToArray(),
                    ledger.Payments.Where(p => SameProductMileageMember(p.MemberId, owner)).ToArray());
            }
            // Order ids are matched case-insensitively here, consistent with the lower() lookup in
            // FindProductMileagePaymentOwner.
            ProductMileagePaymentSnapshot? payment = ledger.Payments.FirstOrDefault(p => string.Equals(p.OrderId, next.OrderId, StringComparison.OrdinalIgnoreCase));
            // This is the same no-mileage exit as above, and it also covers the path without the
            // meta marker.
            if (payment is null && next.ProductMileageUsedAmount == 0)
            {
                if ((previous?.ProductMileageUsedAmount ?? 0) > 0)
                {
                    throw new ProductMileageConflictException("상품마일리지 결제 원장을 찾을 수 없습니다.");
                }
                return StampProductMileagePayment(next, null);
            }
            bool nextCanceled = IsProductMileageCanceledOrder(next.Status);
            // Mileage is only allowed on plain product orders: product kind, not paid with time,
            // no time deductions, no printer job and no equipment rental. Unless the order is
            // canceled, it also needs at least one item, and every item must have a product id and
            // a positive quantity.
            if (!string.Equals(next.OrderKind, "product", StringComparison.OrdinalIgnoreCase)
                || string.Equals(next.PaymentMethod.Trim(), ProductTimePaymentMethodForStorage, StringComparison.OrdinalIgnoreCase)
                || next.TimePaymentDeductedAmount > 0 || next.TimePaymentDeductedMinutes > 0 || next.TimePaymentDeductedSeconds > 0
                || !string.IsNullOrWhiteSpace(next.PaidPrinterJobKey)
                || !string.IsNullOrWhiteSpace(next.EquipmentRentalEquipmentId)
                || !nextCanceled && (next.Items.Count == 0 || next.Items.Any(i => string.IsNullOrWhiteSpace(i.ProductId) || i.Quantity <= 0)))
            {
                throw new ProductMileageConflictException("상품마일리지는 실제 상품 주문에서만 사용할 수 있습니다.");
            }
            List<ProductMileageGrantSnapshot> grants = ledger.Grants.ToList();
            List<ProductMileagePaymentSnapshot> payments = ledger.Payments.ToList();
            // New payment: requested is greater than zero here, because a zero request with no
            // payment has already returned.
            if (payment is null)
            {
                // A payment cannot be started on an order that is canceled now or was canceled
                // before.
                if (nextCanceled || previous is not null && IsProductMileageCanceledOrder(previous.Status))
                {
                    throw new ProductMileageConflictException("취소한 주문에는 상품마일리지를 사용할 수 없습니다.");
                }
                if (string.IsNullOrWhiteSpace(next.OrderedByMemberId))
                {
                    throw new ProductMileageConflictException("상품마일리지를 사용할 회원을 선택해 주세요.");
                }
                int requested = next.ProductMileageUsedAmount;
                // Cash mileage already used on the order stays reserved unless it has been
                // refunded.
                int reservedCash = next.MileagePaymentRefunded ? 0 : Math.Max(0, next.MileageUsedAmount);
                // The long arithmetic avoids int overflow. For example, a total of 10,000 with
                // 3,000 cash mileage reserved caps product mileage at 7,000, so a request of 7,500
                // throws. A total of zero or less is always rejected.
                if (next.TotalAmount <= 0 || requested > (long)next.TotalAmount - reservedCash)
                {
                    throw new ProductMileageConflictException("상품마일리지 사용 금액이 상품 주문 금액을 초과합니다.");
                }
                (MemberProfileSnapshot member, string rowKey, int sortOrder) = LoadProductMileageMemberForUpdate(connection, transaction, key, next.OrderedByMemberId, ledger);
                // Blocked or deletion-requested members cannot spend mileage.
                if (member.IsLoginBlocked || MemberDeletionPolicy.IsDeletionRequested(member))
                {
                    throw new ProductMileageConflictException("탈퇴 대기 또는 로그인 차단 회원은 상품마일리지를 사용할 수 없습니다.");
                }
                // The stored balance was already checked against the ledger, so this check matches
                // the ledger too.
                if (member.ProductMileageBalance < requested)
                {
                    throw new ProductMileageConflictException($"상품마일리지 잔액이 부족합니다. 현재 잔액 {member.ProductMileageBalance:N0}원");
                }
                int remainingToDeduct = requested;
                List<ProductMileageGrantDeductionSnapshot> deductions = new();
                // Deducts from eligible grants in order of CreatedAtUtc text, then grant id, then
                // list position. For example, A with 2,000 remaining (earlier) and B with 5,000,
                // for a request of 3,000, becomes A 0 and B 4,000, with deductions [A:2000,
                // B:1000].
                foreach ((ProductMileageGrantSnapshot grant, int index) in grants
                    .Select((grant, index) => (grant, index))
                    .Where(pair => !pair.grant.IsRevoked
                        && !pair.grant.IsMemberDeleted
                        && SameProductMileageMember(pair.grant.MemberId, member.MemberId)
                        && pair.grant.RemainingAmount > 0)
                    .OrderBy(grant => grant.grant.CreatedAtUtc, StringComparer.Ordinal)
                    .ThenBy(grant => grant.grant.GrantId, StringComparer.Ordinal)
                    .ThenBy(grant => grant.index))
                {
                    int deduction = Math.Min(remainingToDeduct, grants[index].RemainingAmount);
                    grants[index] = grants[index] with { RemainingAmount = grants[index].RemainingAmount - deduction };
                    deductions.Add(new ProductMileageGrantDeductionSnapshot(grants[index].GrantId, deduction));
                    remainingToDeduct -= deduction;
                    if (remainingToDeduct == 0) break;
                }
                // Leftover demand means the grants cannot cover the request even though the
                // balance check passed, so the ledger is treated as inconsistent.
                if (remainingToDeduct != 0)
                {
                    throw new ProductMileageConflictException("상품마일리지 지급 원장의 잔액이 부족합니다.");
                }
                // The payment log id comes from "p" plus the upper-cased order id, and the payment
                // keeps it for stamping onto the order.
                string paymentLogId = ProductMileageLogId("p", next.OrderId.ToUpperInvariant());
                // The payment records the balance before and after use, taken from the stored
                // balance, and starts with nothing refunded.
                payment = new ProductMileagePaymentSnapshot(next.OrderId, member.MemberId, requested, 0, deductions, paymentLogId, member.ProductMileageBalance, member.ProductMileageBalance - requested, nowUtc.ToString("O"), false);
                payments.Add(payment);
                ledger = new ProductMileageLedgerSnapshot(grants, payments);
                MemberProfileSnapshot saved = SaveProductMileageBalance(connection, transaction, key, member, rowKey, sortOrder, ledger, nowUtc);
                InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(paymentLogId, "product-mileage", "server", next.SeatLabel, member.MemberId, member.MemberName, "상품주문 상품마일리지 사용", $"주문번호 {next.OrderId} / {requested:N0}원 / 잔액 {saved.ProductMileageBalance:N0}원", requested, nowUtc.ToString("O")));
                // The ledger is written under the member the deductions were taken from.
                WriteProductMileageLedger(connection, transaction, key, ledger, member.MemberId);
                return StampProductMileagePayment(next, payment);
            }

            // Existing payment: it needs a previous state and the same member, and next may either
            // repeat the stored amount or leave it at zero, because the stamp at the end restores
            // the stored amount either way.
            if (previous is null || !SameProductMileageMember(payment.MemberId, next.OrderedByMemberId)
                || next.ProductMileageUsedAmount != 0 && next.ProductMileageUsedAmount != payment.Amount)
            {
                throw new ProductMileageConflictException("저장된 상품마일리지 결제 정보는 변경할 수 없습니다.");
            }
            // Once an order has been canceled and its mileage returned, it must stay canceled.
            if (IsProductMileageCanceledOrder(previous.Status) && !nextCanceled)
            {
                throw new ProductMileageConflictException("상품마일리지 결제를 반환한 주문은 다시 시작할 수 없습니다.");
            }
            int reservedCashAfter = next.MileagePaymentRefunded ? 0 : Math.Max(0, next.MileageUsedAmount);
            // This is how much of the payment the order can still absorb: its total minus reserved
            // cash mileage, clamped between 0 and the payment amount.
            int maxRefundable = (int)Math.Clamp((long)next.TotalAmount - reservedCashAfter, 0, payment.Amount);
            // Cancellation refunds everything. Otherwise the refund is whatever no longer fits,
            // and it never shrinks. For example, a payment of 5,000 on an order reduced to 3,000
            // gives a target of 2,000. If the total later rises back to 6,000, the target stays at
            // 2,000.
            int targetRefund = nextCanceled ? payment.Amount : Math.Max(payment.RefundedAmount, payment.Amount - maxRefundable);
            // When the cumulative refund is unchanged, the order is only stamped, with no balance,
            // log or ledger writes.
            if (targetRefund == payment.RefundedAmount) return StampProductMileagePayment(next, payment);
            if (payment.IsMemberDeleted)
            {
                throw new ProductMileageConflictException("삭제된 회원의 상품마일리지 결제를 새 회원에게 반환할 수 없습니다.");
            }
            (MemberProfileSnapshot paymentMemberProfile, string paymentMemberRow, int paymentMemberSort) = LoadProductMileageMemberForUpdate(connection, transaction, key, payment.MemberId, ledger);
            int restore = targetRefund - payment.RefundedAmount;
            int reverse = payment.RefundedAmount;
            // Deductions are walked newest first. The first reverse units are treated as already
            // refunded and the next restore units are added back. For example, with [A:2000,
            // B:1000], 500 already refunded and a target of 2,000: B skips 500 and adds back 500,
            // then A adds back 1,000.
            foreach (ProductMileageGrantDeductionSnapshot deduction in payment.Deductions.Reverse())
            {
                int removed = Math.Min(reverse, deduction.Amount);
                reverse -= removed;
                int addBack = Math.Min(restore, deduction.Amount - removed);
                // A deduction that earlier refunds have fully used up is skipped.
                if (addBack == 0) continue;
                int grantIndex = grants.FindIndex(g => g.GrantId == deduction.GrantId && SameProductMileageMember(g.MemberId, payment.MemberId));
                // Each grant receiving an add-back must still exist for the payer, must not be
                // revoked or member-deleted, and must not go above its original amount. The long
                // arithmetic guards the sum.
                if (grantIndex < 0 || grants[grantIndex].IsRevoked || grants[grantIndex].IsMemberDeleted
                    || (long)grants[grantIndex].RemainingAmount + addBack > grants[grantIndex].OriginalAmount)
                {
                    throw new ProductMileageConflictException("반환할 상품마일리지의 원 지급 내역을 찾을 수 없습니다.");
                }
                grants[grantIndex] = grants[grantIndex] with { RemainingAmount = grants[grantIndex].RemainingAmount + addBack };
                restore -= addBack;
                if (restore == 0) break;
            }
            // Leftover restore means the deductions cannot account for the refund.
            if (restore != 0) throw new ProductMileageConflictException("상품마일리지 반환 원장이 일치하지 않습니다.");
            int appliedDelta = targetRefund - payment.RefundedAmount;
            payment = payment with { RefundedAmount = targetRefund };
            // The payment is replaced in the list using the same case-insensitive order id match
            // that found it.
            payments[payments.FindIndex(p => string.Equals(p.OrderId, payment.OrderId, StringComparison.OrdinalIgnoreCase))] = payment;
            ledger = new ProductMileageLedgerSnapshot(grants, payments);
            MemberProfileSnapshot restoredMember = SaveProductMileageBalance(connection, transaction, key, paymentMemberProfile, paymentMemberRow, paymentMemberSort, ledger, nowUtc);
            // The log id includes the cumulative refund target, so each step of a partial refund
            // gets its own id. The logged amount is only this step's delta.
            InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(
                ProductMileageLogId("f", payment.OrderId.ToUpperInvariant() + ":" + targetRefund.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                "product-mileage", "server", next.SeatLabel, restoredMember.MemberId, restoredMember.MemberName,
                "상품주문 상품마일리지 반환", $"주문번호 {payment.OrderId} / {appliedDelta:N0}원 / 누적 반환 {targetRefund:N0}원 / 잔액 {restoredMember.ProductMileageBalance:N0}원",
                appliedDelta, nowUtc.ToString("O")));
            WriteProductMileageLedger(connection, transaction, key, ledger, payment.MemberId);
            return StampProductMileagePayment(next, payment);
        }
        /// <summary>
        /// Returns the member that owns the payment row for orderId, matched case-insensitively, or
        /// null when there is none. LIMIT 2 is just enough to detect a duplicate order id, which is
        /// reported as invalid data.
        /// </summary>
        private static string? FindProductMileagePaymentOwner(NpgsqlConnection connection, NpgsqlTransaction transaction, string orderId)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT member_id FROM pccafe_reward_history_v2 WHERE area='product-mileage' AND section='payments' AND lower(record_id)=lower(@id) LIMIT 2;";
            command.Parameters.AddWithValue("id", orderId);
            using NpgsqlDataReader reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            string memberId = reader.GetString(0);
            if (reader.Read()) throw new InvalidDataException("상품마일리지 주문 번호가 중복되었습니다.");
            return memberId;
        }
        /// <summary>
        /// Both spellings count as canceled, ignoring case and surrounding whitespace.
        /// </summary>
        private static bool IsProductMileageCanceledOrder(string status)
        {
            return string.Equals(status.Trim(), "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.Trim(), "cancelled", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Copies the payment's amount, log id, refund total and before and after balances onto the
        /// order, overwriting what the caller supplied. A null payment zeroes them and clears the
        /// log id.
        /// </summary>
        private static ProductOrderRecordSnapshot StampProductMileagePayment(
            ProductOrderRecordSnapshot order,
            ProductMileagePaymentSnapshot? payment)
        {
            return order with
            {
                ProductMileageUsedAmount = payment?.Amount ?? 0,
                ProductMileagePaymentLogId = payment?.PaymentLogId ?? "",
                ProductMileageRefundedAmount = payment?.RefundedAmount ?? 0,
                ProductMileageBalanceBeforeUse = payment?.BalanceBeforeUse ?? 0,
                ProductMileageBalanceAfterUse = payment?.BalanceAfterUse ?? 0
            };
        }

        /// <summary>
        /// Chooses the mileage balance an incoming member profile should carry, so that saving a
        /// profile does not overwrite the balance kept by the accounting above.
        /// </summary>
        private static MemberProfileSnapshot PreserveStoredProductMileage(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            MemberProfileSnapshot incoming,
            bool reset)
        {
            // A reset removes the member's product-mileage data and reward-marketing link and
            // returns a zero balance.
            if (reset)
            {
                DeleteProductMileageMember(connection, transaction, key, incoming.MemberId);
                RemoveRewardMarketingLinkMember(connection, transaction, key, incoming.MemberId);
                return incoming with { ProductMileageBalance = 0 };
            }
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // FOR UPDATE locks the stored row under the trimmed member id until the transaction
            // ends.
            command.CommandText = @"SELECT payload FROM members WHERE row_key=@id FOR UPDATE;";
            command.Parameters.AddWithValue("id", incoming.MemberId.Trim());
            string? stored = command.ExecuteScalar() as string;
            if (stored is not null)
            {
                MemberProfileSnapshot? storedSnapshot = DeserializeMemberProfileSummary(EncryptionServices.Decrypt(stored, key));
                // When a row exists, its stored balance wins. A negative or unreadable balance
                // becomes 0.
                return incoming with { ProductMileageBalance = Math.Max(0, storedSnapshot?.ProductMileageBalance ?? 0) };
            }
            // With no row under that key and a ledger balance of zero, zero is returned without a
            // further lookup.
            if (ProductMileageBalance(ReadProductMileageLedger(connection, transaction, key), incoming.MemberId) == 0)
            {
                return incoming with { ProductMileageBalance = 0 };
            }
            // Otherwise the member is looked up by id, which can find a row stored under a
            // different key, and that balance, clamped at 0, is kept. If no member is found, the
            // balance is 0.
            return TryLoadMemberForMileageTransactionUpdate(
                       connection,
                       transaction,
                       key,
                       incoming.MemberId,
                       out MemberProfileSnapshot existingMember,
                       out _,
                       out _,
                       out _)
                   ? incoming with { ProductMileageBalance = Math.Max(0, existingMember.ProductMileageBalance) }
                   : incoming with { ProductMileageBalance = 0 };
        }
    }
}
