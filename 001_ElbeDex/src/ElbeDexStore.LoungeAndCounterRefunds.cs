/*
 * Keeps a lounge chat feed as one encrypted JSON list under a meta key, and manages
 * counter-initiated refund reservations stored in bank_transfer_refund_requests. Lounge writes
 * lock a hash of the meta key with a transaction-scoped advisory lock, then read, change and
 * rewrite the whole list. Reserving, completing and rejecting a refund each open a transaction.
 * Each one locks the reserved time coupons' owners, then the refund lock, re-reads the row FOR
 * UPDATE and checks it against the caller's snapshot before writing. Reserving voids the listed
 * coupons and tags them with the request id. Completing checks that they are still voided, and
 * rejecting writes them back.
 */
#pragma warning disable SA1512 // Wrapped Single-Line Comment Closing Brace must have empty line below.

#pragma warning disable SA1515 // Single-line comment should be preceded by blank line.

#pragma warning disable SA1506

#pragma warning disable SA1512

#pragma warning disable SA1515

#pragma warning disable SA1629

#pragma warning disable SA1633 // File must have header.

#pragma warning disable CA1031 // Do not catch general exception types.
#pragma warning disable CA1416 // This call site is reachable on all platforms.
#pragma warning disable CA1812 // Avoid uninstantiated internal classes.
using System;
using Npgsql;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Drawing.Text;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
  /// <summary>
  /// A retry is recognized by the message id, the lowercase hex SHA-256 of the uppercased member
  /// id, "|" and the request id in 32-digit "N" form. The same member sending the same request id
  /// always gets the same id, so a retry returns the stored message instead of posting it twice.
  /// </summary>
  public ClientLoungeMessageSnapshot SaveClientLoungeMessage(
    string memberId,
    string memberName,
    ClientLoungeMessageRequest request,
    DateTime nowUtc)
  {
    // Normalized before the replay check, so a retry is compared by normalized text and not by raw
    // input.
    string normalizedText = ClientLoungeMessagePolicy.NormalizeText(request.Text);
    // Malformed request ids fail here, before any connection is opened.
    if (!Guid.TryParse(request.RequestId, out Guid requestId))
      throw new ArgumentException("요청 번호를 확인해 주세요.");

    EnsureCreated();
    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlTransaction transaction = connection.BeginTransaction();
    // The whole list is read, changed and rewritten, so concurrent senders must be serialized.
    // Without this lock, two writers could each rewrite the blob and one new message would be
    // lost. The lock is released at commit or rollback.
    using (var lockCommand = new NpgsqlCommand(
      "SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction))
    {
      lockCommand.Parameters.AddWithValue("key", ClientLoungeMessagesKey);
      lockCommand.ExecuteNonQuery();
    }

    string key = GetCurrentEncryptionKey();
    // Expired rows are dropped here, so the blob written below also loses them. The comparison is
    // strict, so a message created exactly one Lifetime before nowUtc counts as expired.
    List<LoungeMessageRow> rows = [.. ReadLoungeMessages(connection, transaction, key)
      .Where(row => row.CreatedAtUtc > nowUtc - ClientLoungeMessagePolicy.Lifetime)];
    string messageId = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(memberId.ToUpperInvariant() + "|" + requestId.ToString("N"))))
      .ToLowerInvariant();
    // A match needs both the derived id and the same member, compared case-insensitively.
    LoungeMessageRow? replay = rows.FirstOrDefault(row =>
      row.MessageId == messageId &&
      string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase));
    if (replay != null)
    {
      // Throwing leaves the transaction uncommitted, so disposal rolls it back and releases the
      // advisory lock.
      if (replay.Text != normalizedText) throw new ArgumentException("같은 요청 번호로 다른 메시지를 보낼 수 없습니다.");
      // Nothing was written; the commit only ends the transaction and frees the lock.
      transaction.Commit();
      return ProjectLoungeMessage(replay, memberId);
    }

    // Any unexpired message by the same member newer than SendInterval blocks this send.
    if (rows.Any(row => string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase) &&
                        nowUtc - row.CreatedAtUtc < ClientLoungeMessagePolicy.SendInterval))
      throw new ArgumentException("메시지는 5초 간격으로 보낼 수 있습니다.");

    // The display name is masked before storage, while the raw member id is kept so ownership and
    // deletion can match on it.
    var saved = new LoungeMessageRow(messageId, memberId, ClientLoungeMessagePolicy.MaskName(memberName),
      normalizedText, nowUtc);
    // New rows go to the front, which keeps the list newest-first, so Take(200) drops the oldest
    // messages past 200.
    rows.Insert(0, saved);
    UpsertMeta(connection, transaction, ClientLoungeMessagesKey,
      EncryptionServices.Encrypt(JsonSerializer.Serialize(rows.Take(200), SerializerOptions), key));
    transaction.Commit();
    return ProjectLoungeMessage(saved, memberId);
  }

  /// <summary>
  /// Deletes every message of the member, of any age, under the same advisory lock. Expired rows of
  /// other members stay because no age filter runs here. The blob is rewritten only when something
  /// was removed.
  /// </summary>
  public void RemoveClientLoungeMessages(string memberId)
  {
    EnsureCreated();
    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlTransaction transaction = connection.BeginTransaction();
    using (var lockCommand = new NpgsqlCommand(
      "SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction))
    {
      lockCommand.Parameters.AddWithValue("key", ClientLoungeMessagesKey);
      lockCommand.ExecuteNonQuery();
    }

    string key = GetCurrentEncryptionKey();
    List<LoungeMessageRow> rows = ReadLoungeMessages(connection, transaction, key);
    if (rows.RemoveAll(row => string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase)) > 0)
      UpsertMeta(connection, transaction, ClientLoungeMessagesKey,
        EncryptionServices.Encrypt(JsonSerializer.Serialize(rows, SerializerOptions), key));
    transaction.Commit();
  }

  /// <summary>
  /// Returns an empty list when the meta value is absent or deserializes to null. Decryption or
  /// JSON errors are not caught here.
  /// </summary>
  private static List<LoungeMessageRow> ReadLoungeMessages(
    NpgsqlConnection connection,
    NpgsqlTransaction transaction,
    string key)
  {
    string? encrypted = ReadRewardHistoryMeta(connection, transaction, ClientLoungeMessagesKey);
    if (encrypted == null) return [];
    List<LoungeMessageRow>? rows = JsonSerializer.Deserialize<List<LoungeMessageRow>>(
      EncryptionServices.Decrypt(encrypted, key), SerializerOptions);
    return rows ?? [];
  }

  /// <summary>
  /// Hides expired rows, sorts newest first and returns at most 30, marking the viewer's own
  /// messages.
  /// </summary>
  private static IReadOnlyList<ClientLoungeMessageSnapshot> ProjectLoungeMessages(
    IEnumerable<LoungeMessageRow> rows,
    string? memberId,
    DateTime nowUtc)
  {
    return rows
      .Where(row => row.CreatedAtUtc > nowUtc - ClientLoungeMessagePolicy.Lifetime)
      .OrderByDescending(row => row.CreatedAtUtc)
      .Take(30)
      .Select(row => ProjectLoungeMessage(row, memberId))
      .ToArray();
  }

  /// <summary>
  /// The timestamp uses the round-trip "O" format with invariant culture; ownership is compared
  /// case-insensitively.
  /// </summary>
  private static ClientLoungeMessageSnapshot ProjectLoungeMessage(LoungeMessageRow row, string? memberId)
  {
    return new ClientLoungeMessageSnapshot(
      row.MessageId,
      row.DisplayName,
      row.Text,
      row.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture),
      string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Read without a transaction or row locks, so the result is a plain snapshot of all rows that
  /// are not rejected.
  /// </summary>
  public IReadOnlyList<BankTransferRefundRequestSnapshot> LoadCounterBankTransferRefundLedger()
  {
    EnsureCreated();
    using NpgsqlConnection connection = OpenConnection();
    return ReadCounterBankTransferRefundLedger(connection, null, GetCurrentEncryptionKey());
  }

  /// <summary>
  /// Returns the order's own requests plus every row whose order id starts with "deposit-refund:",
  /// whatever order it belongs to, sorted by request id. One unreadable payload throws instead of
  /// being skipped.
  /// </summary>
  public IReadOnlyList<BankTransferRefundRequestSnapshot> LoadBankTransferRefundRequestsForOrderIncludingCounterScopes(
    string orderId)
  {
    EnsureCreated();
    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlCommand command = connection.CreateCommand();
    command.CommandText =
      "SELECT payload FROM bank_transfer_refund_requests WHERE order_id=@orderId OR order_id LIKE 'deposit-refund:%' ORDER BY request_id";
    // The id is normalized to at most 80 characters before the lookup.
    command.Parameters.AddWithValue("orderId", InputSecurity.NormalizeIdentifier(orderId, 80, ""));
    string key = GetCurrentEncryptionKey();
    using NpgsqlDataReader reader = command.ExecuteReader();
    var result = new List<BankTransferRefundRequestSnapshot>();
    while (reader.Read())
      result.Add(ReadBankTransferRefundRequestPayload(reader.GetString(0), key)
                 ?? throw new InvalidOperationException("환불 내역을 읽을 수 없습니다. 암호화 상태를 확인해 주세요."));
    return result;
  }

  public bool TryReserveCounterBankTransferRefund(
    BankTransferRefundRequestSnapshot requested,
    out BankTransferRefundRequestSnapshot saved,
    out string error)
  {
    // saved starts as the input so the out parameter is set on every early return.
    ArgumentNullException.ThrowIfNull(requested);
    saved = requested;
    error = string.Empty;
    // Only a fresh approved counter reservation is accepted: non-empty id, positive amount,
    // approved equal to requested, nothing completed yet, method cash or bank-transfer.
    bool validRequest = !(string.IsNullOrWhiteSpace(requested.RequestId)
                          || requested.Status != "approved"
                          || !requested.IsCounterInitiated
                          || requested.RequestedAmount <= 0
                          || requested.ApprovedAmount != requested.RequestedAmount
                          || requested.CompletedAmount != 0
                          || requested.RefundMethod is not ("cash" or "bank-transfer"));
    if (!validRequest)
    {
      error = "환불 예약 내용을 확인해 주세요.";
      return false;
    }

    // Normalize may lower amounts to the refundable balance. Any change means the request asked
    // for too much. For example, a 10000 request cut to 8000 fails here instead of reserving 8000.
    BankTransferRefundRequestSnapshot normalized = BankTransferRefundDefaults.Normalize(requested);
    if (normalized.RequestedAmount != requested.RequestedAmount ||
        normalized.ApprovedAmount != requested.ApprovedAmount)
    {
      error = "환불 가능한 잔액을 초과했습니다. 목록을 새로고침해 주세요.";
      return false;
    }

    EnsureCreated();
    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlTransaction transaction = connection.BeginTransaction();
    // Coupon owner locks come before the refund lock here and in the complete and reject paths,
    // keeping one lock order across the three.
    AcquireTimeCouponOwnerLocks(connection, transaction, normalized.ReservedTimeCoupons);
    AcquireBankTransferRefundTransactionLock(connection, transaction);
    string key = GetCurrentEncryptionKey();
    // The ledger holds every row that is not rejected. It feeds the overlap and balance checks
    // below.
    IReadOnlyList<BankTransferRefundRequestSnapshot> ledger = ReadCounterBankTransferRefundLedger(
      connection, transaction, key);
    BankTransferRefundRequestSnapshot? existing = ReadCounterBankTransferRefundById(
      connection, transaction, key, normalized.RequestId);
    if (existing != null)
    {
      // An active request filed by a customer with this id may be taken over by the counter if the
      // order matches and the amount fits. It then goes through the overlap, balance and coupon
      // checks and is updated in place.
      if (!existing.IsCounterInitiated && BankTransferRefundRequestStatuses.IsActive(existing.Status))
      {
        if (existing.OrderId != normalized.OrderId || normalized.ApprovedAmount > existing.RequestedAmount)
        {
          error = "접수된 환불 신청의 주문 또는 요청 금액과 다릅니다.";
          return false;
        }
      }
      else
      {
      // Any other existing row is a replay. An identical reservation succeeds without writing, and
      // a rejected one cannot be revived.
      saved = existing;
      if (!SameCounterRefundReservation(existing, normalized))
      {
        error = "같은 처리 번호에 다른 환불 내용이 등록되어 있습니다. 새로고침 후 확인해 주세요.";
        return false;
      }
      if (existing.Status == "rejected")
      {
        error = "이미 취소된 환불 예약입니다. 새 환불 처리를 시작해 주세요.";
        return false;
      }
      transaction.Commit();
      return true;
      }
    }
    // Another active refund touching the same order, source, related order or deposit blocks this
    // one.
    if (ledger.Any(item => item.RequestId != normalized.RequestId &&
                           BankTransferRefundRequestStatuses.IsActive(item.Status) &&
                           CounterRefundScopesOverlap(normalized, item)))
    {
      error = "같은 입금 또는 결제에 처리 중인 환불이 있습니다. 기존 환불을 먼저 확인해 주세요.";
      return false;
    }
    if (!TryValidateCounterRefundRemainingBalance(
          normalized, ledger, normalized.ApprovedAmount, out error)) return false;
    // Coupons are voided before the row is written. If any coupon fails, the transaction is
    // disposed uncommitted and earlier coupon updates roll back.
    if (!TryReserveCounterRefundTimeCoupons(connection, transaction, key, normalized, out error))
      return false;
    // Inserts when no row exists. Otherwise it updates the taken-over request, passing its current
    // status as the expected one.
    WriteCounterBankTransferRefund(
      connection, transaction, key, normalized, existing == null,
      existing?.Status ?? "approved");
    transaction.Commit();
    saved = normalized;
    return true;
  }

  public bool TryCompleteCounterBankTransferRefund(
    BankTransferRefundRequestSnapshot completed,
    string expectedStatus,
    out BankTransferRefundRequestSnapshot saved,
    out string error)
  {
    // As in the reserve path, saved defaults to the input so every return sets it.
    ArgumentNullException.ThrowIfNull(completed);
    saved = completed;
    error = string.Empty;
    // The only transition allowed is approved to completed, with a positive amount and a parseable
    // completion time.
    if (expectedStatus != "approved" ||
        completed.Status != "completed" ||
        completed.CompletedAmount <= 0 ||
        completed.RefundMethod is not ("cash" or "bank-transfer") ||
        !TryParseTimestampUtc(completed.CompletedAtUtc, out DateTime completedAt))
    {
      error = "환불 지급 완료 내용을 확인해 주세요.";
      return false;
    }
    EnsureCreated();
    // This read runs outside the transaction only to learn which coupons to lock. The row is read
    // again under lock below.
    BankTransferRefundRequestSnapshot? initial = LoadBankTransferRefundRequest(completed.RequestId);
    if (initial == null)
    {
      error = "환불 예약을 찾을 수 없습니다.";
      return false;
    }

    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlTransaction transaction = connection.BeginTransaction();
    AcquireTimeCouponOwnerLocks(connection, transaction, initial.ReservedTimeCoupons);
    AcquireBankTransferRefundTransactionLock(connection, transaction);
    string key = GetCurrentEncryptionKey();
    BankTransferRefundRequestSnapshot? existing = ReadCounterBankTransferRefundById(
      connection, transaction, key, completed.RequestId);
    if (existing == null)
    {
      error = "환불 예약을 찾을 수 없습니다.";
      return false;
    }
    saved = existing;
    // A counter reservation must be paid in full. A customer-filed request may be completed for
    // any positive amount up to what was approved.
    if (existing.RefundMethod != completed.RefundMethod ||
        completed.CompletedAmount > existing.ApprovedAmount ||
        (existing.IsCounterInitiated && completed.CompletedAmount != existing.ApprovedAmount))
    {
      error = "예약한 환불 방식 또는 승인 금액과 다릅니다. 지급 전 예약 내용을 확인해 주세요.";
      return false;
    }
    // A payment reference is required after trimming to 60 characters. The error text depends on
    // the refund method.
    string paymentReference = InputSecurity.NormalizePlainText(completed.PaymentReference, 60, false);
    if (string.IsNullOrWhiteSpace(paymentReference))
    {
      error = completed.RefundMethod == "cash"
        ? "실제 현금 지급을 확인할 수 있는 지급 메모 또는 확인번호를 입력해 주세요."
        : "실제 송금 확인에 사용할 이체 메모 또는 거래번호를 입력해 주세요.";
      return false;
    }

    // Repeating a completion succeeds only with the same amount and reference. The payout step is
    // run again for that replay.
    if (existing.Status == "completed")
    {
      if (existing.CompletedAmount != completed.CompletedAmount || existing.PaymentReference != paymentReference)
      {
        error = "이미 다른 내용으로 환불 완료된 건입니다. 처리 이력을 확인해 주세요.";
        return false;
      }
      EnsureCounterRefundCashPayout(connection, transaction, key, existing);
      transaction.Commit();
      return true;
    }
    // Guards against another operator having changed the status since the caller loaded it.
    if (existing.Status != expectedStatus)
    {
      error = "다른 담당자가 환불 상태를 변경했습니다. 목록을 새로고침해 주세요.";
      return false;
    }
    IReadOnlyList<BankTransferRefundRequestSnapshot> counterTransactionLedger =
      ReadCounterBankTransferRefundLedger(connection, transaction, key);
    if (!TryValidateCounterRefundRemainingBalance(
          existing, counterTransactionLedger, completed.CompletedAmount, out error)) return false;
    // The coupons must still be in exactly the voided form that reserving wrote before money is
    // paid out.
    if (!TryValidateCounterRefundReservedCoupons(
          connection, transaction, key, existing, out error)) return false;
    saved = BankTransferRefundDefaults.Normalize(existing with
    {
      Status = "completed",
      CompletedAmount = completed.CompletedAmount,
      CompletedAtUtc = completed.CompletedAtUtc,
      PaymentReference = paymentReference,
      ProcessedBy = completed.ProcessedBy,
      ProcessMemo = completed.ProcessMemo
    });
    // If normalization lowered the amount, the balance changed in the meantime and the completion
    // is refused.
    if (saved.CompletedAmount != completed.CompletedAmount)
    {
      error = "환불 가능한 잔액이 변경되었습니다. 목록을 새로고침해 주세요.";
      return false;
    }
    // Written with expected status "approved", matching the only transition allowed above.
    WriteCounterBankTransferRefund(connection, transaction, key, saved, false, "approved");
    EnsureCounterRefundCashPayout(connection, transaction, key, saved);
    transaction.Commit();
    return true;
  }

  public bool TryRejectCounterBankTransferRefund(
    BankTransferRefundRequestSnapshot rejected,
    string expectedStatus,
    out BankTransferRefundRequestSnapshot saved,
    out string error)
  {
    ArgumentNullException.ThrowIfNull(rejected);
    saved = rejected;
    error = string.Empty;
    // Rejection is allowed from requested or approved only, and needs a parseable rejection time.
    if (expectedStatus is not ("requested" or "approved") ||
        rejected.Status != "rejected" ||
        !TryParseTimestampUtc(rejected.RejectedAtUtc, out DateTime rejectedAt))
    {
      error = "환불 예약 취소 내용을 확인해 주세요.";
      return false;
    }
    EnsureCreated();
    BankTransferRefundRequestSnapshot? initial = LoadBankTransferRefundRequest(rejected.RequestId);
    if (initial == null)
    {
      error = "환불 예약을 찾을 수 없습니다.";
      return false;
    }

    using NpgsqlConnection connection = OpenConnection();
    using NpgsqlTransaction transaction = connection.BeginTransaction();
    AcquireTimeCouponOwnerLocks(connection, transaction, initial.ReservedTimeCoupons);
    AcquireBankTransferRefundTransactionLock(connection, transaction);
    string key = GetCurrentEncryptionKey();
    BankTransferRefundRequestSnapshot? existing = ReadCounterBankTransferRefundById(
      connection, transaction, key, rejected.RequestId);
    if (existing == null)
    {
      error = "환불 예약을 찾을 수 없습니다.";
      return false;
    }
    saved = existing;
    // An already rejected row succeeds unchanged, whatever details the caller sent.
    if (existing.Status == "rejected")
    {
      transaction.Commit();
      return true;
    }
    if (existing.Status != expectedStatus)
    {
      error = "다른 담당자가 환불 상태를 변경했습니다. 목록을 새로고침해 주세요.";
      return false;
    }
    // Coupons are restored only if they are still in their voided form. Otherwise the whole
    // rejection fails.
    if (!TryValidateCounterRefundReservedCoupons(
          connection, transaction, key, existing, out error)) return false;
    foreach (TimeCouponSnapshot coupon in existing.ReservedTimeCoupons)
    {
      // The stored original goes back with its version raised by two, one past the voided copy.
      // For example, original 5 becomes 6 when voided and 7 when restored.
      TimeCouponSnapshot restored = coupon with {MutationVersion = checked(coupon.MutationVersion + 2)};
      UpsertTimeCoupon(connection, transaction, restored, key, true);
    }
    // The coupon save timestamp uses the current clock, not the rejection time, and is bumped only
    // when coupons were touched.
    if (existing.ReservedTimeCoupons.Count > 0)
      UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    saved = BankTransferRefundDefaults.Normalize(existing with
    {
      Status = "rejected",
      RejectedAtUtc = rejected.RejectedAtUtc,
      ProcessedBy = rejected.ProcessedBy,
      ProcessMemo = rejected.ProcessMemo
    });
    WriteCounterBankTransferRefund(connection, transaction, key, saved, false, expectedStatus);
    transaction.Commit();
    return true;
  }

  /// <summary>
  /// Each listed coupon must still equal the stored coupon record exactly, version included, and
  /// keep a positive refundable charge. Then it is overwritten with its voided form.
  /// </summary>
  private static bool TryReserveCounterRefundTimeCoupons(
    NpgsqlConnection connection,
    NpgsqlTransaction transaction,
    string key,
    BankTransferRefundRequestSnapshot refund,
    out string error)
  {
    error = string.Empty;
    foreach (TimeCouponSnapshot reserved in refund.ReservedTimeCoupons)
    {
      TimeCouponSnapshot? current = LoadTimeCouponForUpdate(connection, transaction, key, reserved.CouponId);
      if (current == null || current != reserved ||
          TimeCouponCancelPolicy.ResolveRefundableTimeChargeAmount(current) <= 0)
      {
        error = "환불할 시간권이 변경되었거나 이미 사용되었습니다. 목록을 새로고침해 주세요.";
        return false;
      }
      UpsertTimeCoupon(connection, transaction, CounterRefundReservedCoupon(reserved, refund.RequestId), key, false);
    }
    if (refund.ReservedTimeCoupons.Count > 0)
      UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    return true;
  }

  private static bool TryValidateCounterRefundReservedCoupons(
    NpgsqlConnection connection,
    NpgsqlTransaction transaction,
    string key,
    BankTransferRefundRequestSnapshot refund,
    out string error)
  {
    error = string.Empty;
    foreach (TimeCouponSnapshot expected in refund.ReservedTimeCoupons)
    {
      if (LoadTimeCouponForUpdate(connection, transaction, key, expected.CouponId) !=
          CounterRefundReservedCoupon(expected, refund.RequestId))
      {
        error = "환불 예약 중 시간권 상태가 변경되었습니다. 현금을 지급하거나 송금하기 전에 관리자가 확인해 주세요.";
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// The voided form can be rebuilt from the original and the request id alone, so validation can
  /// recompute it and compare. It zeroes remaining time, voids the granted minutes and price,
  /// raises the version by one and appends the request marker to the note.
  /// </summary>
  private static TimeCouponSnapshot CounterRefundReservedCoupon(
    TimeCouponSnapshot original,
    string requestId) =>
    original with
    {
      RemainingMinutes = 0,
      RemainingSecondsRemainder = 0,
      VoidedMinutes = original.GrantedMinutes,
      VoidedAmount = original.Price,
      MutationVersion = checked(original.MutationVersion + 1),
      Note = (original.Note ?? "") + " | 계좌이체 환불 대기 [bank-transfer-refund:" + requestId + "]"
    };

  /// <summary>
  /// Once a stored coupon's note carries a refund marker, any incoming version that differs from it
  /// throws. Coupons without a marker pass unchecked.
  /// </summary>
  private static void EnsureCounterRefundCouponProtection(
    TimeCouponSnapshot? existing,
    TimeCouponSnapshot incoming)
  {
    if (string.IsNullOrEmpty(CounterRefundCouponMarker(existing?.Note))) return;
    if (incoming != existing)
      throw new TimeCouponConcurrencyException("계좌이체 환불 예약으로 회수된 시간권은 변경하거나 다시 사용할 수 없습니다.");
  }

  /// <summary>
  /// Returns the first marker including its closing bracket, or "" if there is none or no closing
  /// bracket follows. For example, "paid [bank-transfer-refund:r1] ok" gives
  /// "[bank-transfer-refund:r1]".
  /// </summary>
  private static string CounterRefundCouponMarker(string? note)
  {
    const string prefix = "[bank-transfer-refund:";
    string text = note ?? "";
    int start = text.IndexOf(prefix, StringComparison.Ordinal);
    if (start < 0) return "";
    int end = text.IndexOf(']', start);
    return end <= start ? "" : text[start..(end + 1)];
  }

  /// <summary>
  /// Every row that is not rejected, oldest request first. Any unreadable payload throws, which
  /// blocks new refunds instead of checking them against an incomplete ledger.
  /// </summary>
  private static IReadOnlyList<BankTransferRefundRequestSnapshot> ReadCounterBankTransferRefundLedger(
    NpgsqlConnection connection,
    NpgsqlTransaction? transaction,
    string key)
  {
    using NpgsqlCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = "SELECT payload FROM bank_transfer_refund_requests WHERE status <> 'rejected' ORDER BY requested_at_utc, request_id;";
    using NpgsqlDataReader reader = command.ExecuteReader();
    var result = new List<BankTransferRefundRequestSnapshot>();
    while (reader.Read())
      result.Add(ReadBankTransferRefundRequestPayload(reader.GetString(0), key)
                 ?? throw new InvalidOperationException("환불 기록을 읽을 수 없어 새 환불을 진행할 수 없습니다."));
    return result;
  }

  /// <summary>
  /// FOR UPDATE holds the row until the given transaction ends. Returns null when no row matches
  /// the normalized id.
  /// </summary>
  private static BankTransferRefundRequestSnapshot? ReadCounterBankTransferRefundById(
    NpgsqlConnection connection,
    NpgsqlTransaction? transaction,
    string key,
    string requestId)
  {
    using NpgsqlCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText =
      "SELECT payload FROM bank_transfer_refund_requests WHERE request_id = @id FOR UPDATE;";
    command.Parameters.AddWithValue("id", InputSecurity.NormalizeIdentifier(requestId, 80, ""));
    string? encrypted = command.ExecuteScalar() as string;
    return encrypted == null
      ? null
      : ReadBankTransferRefundRequestPayload(encrypted, key);
  }

  /// <summary>
  /// Compares every field that defines a reservation but ignores status, timestamps and who
  /// processed it. Related order ids are compared as sorted case-insensitive sequences, so order
  /// does not matter but duplicates do. Deposit tokens are compared as sets.
  /// </summary>
  private static bool SameCounterRefundReservation(
    BankTransferRefundRequestSnapshot left,
    BankTransferRefundRequestSnapshot right)
  {
    return left.OrderId == right.OrderId &&
           left.SourceKind == right.SourceKind &&
           left.SourceId == right.SourceId &&
           left.IsCounterInitiated == right.IsCounterInitiated &&
           left.AffectsSales == right.AffectsSales &&
           left.SalesRefundAmount == right.SalesRefundAmount &&
           SameCounterRefundOrderAllocation(left.OrderRefundAmounts, right.OrderRefundAmounts) &&
           left.RequestedAmount == right.RequestedAmount &&
           left.ApprovedAmount == right.ApprovedAmount &&
           left.ConfirmedTransferAmount == right.ConfirmedTransferAmount &&
           left.RefundMethod == right.RefundMethod &&
           left.BankName == right.BankName &&
           left.AccountNumber == right.AccountNumber &&
           left.AccountHolderName == right.AccountHolderName &&
           left.ProcessMemo == right.ProcessMemo &&
           left.ReservedTimeCoupons.SequenceEqual(right.ReservedTimeCoupons) &&
           left.RelatedOrderIds.Order(StringComparer.OrdinalIgnoreCase)
             .SequenceEqual(right.RelatedOrderIds.Order(StringComparer.OrdinalIgnoreCase),
               StringComparer.OrdinalIgnoreCase) &&
           CounterRefundDepositTokens(left).SetEquals(CounterRefundDepositTokens(right));
  }

  /// <summary>
  /// &amp;&amp; binds tighter than ||, so there are four alternatives. Sources match only when both
  /// ids are non-empty, the kinds are equal and the ids match case-insensitively.
  /// </summary>
  private static bool CounterRefundScopesOverlap(
    BankTransferRefundRequestSnapshot left,
    BankTransferRefundRequestSnapshot right) =>
    string.Equals(left.OrderId, right.OrderId, StringComparison.OrdinalIgnoreCase) ||
    left.SourceId.Length > 0 && right.SourceId.Length > 0 && left.SourceKind == right.SourceKind &&
    string.Equals(left.SourceId, right.SourceId, StringComparison.OrdinalIgnoreCase) ||
    CounterRefundOrderIds(left).Overlaps(CounterRefundOrderIds(right)) ||
    CounterRefundDepositTokens(left).Overlaps(CounterRefundDepositTokens(right));

  /// <summary>
  /// The maps are equal when they have the same count and every left key has a case-insensitive
  /// match with the same amount. For example, {A:100} equals {a:100}.
  /// </summary>
  private static bool SameCounterRefundOrderAllocation(
    IReadOnlyDictionary<string, int> left,
    IReadOnlyDictionary<string, int> right) =>
    left.Count == right.Count && left.All(pair => right.Any(other =>
      string.Equals(pair.Key, other.Key, StringComparison.OrdinalIgnoreCase) &&
      pair.Value == other.Value));
}
