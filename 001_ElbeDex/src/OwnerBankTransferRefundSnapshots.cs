/*
 * Filters, pages and projects stored bank-transfer refund requests for an owner-facing view, and
 * turns an owner's completion submission into a process request. IsVisible decides which rows are
 * listed and also gates IsPreparedBankTransfer, which sets CanComplete in Project and guards
 * CreateCompletion. Project embeds a RevisionToken hashed from the stored row. CreateCompletion
 * recomputes that token and rejects the submission unless the caller sends back the same value, so
 * a completion fails if the row changed after the owner read it. RemainingLimit supplies the
 * refundable ceiling used by both the projection and the preparation checks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

public sealed record OwnerBankTransferRefundListSnapshot(
    IReadOnlyList<OwnerBankTransferRefundSnapshot> Requests,
    int TotalCount);

public sealed record OwnerBankTransferRefundCompleteRequest(
    string ExpectedRevisionToken,
    int Amount,
    string PaymentReference,
    string Memo = "",
    string ProcessedBy = "");

public static class OwnerBankTransferRefundPolicy
{
    public static bool IsVisible(BankTransferRefundRequestSnapshot stored) => 
        stored.RefundMethod == "bank-transfer" &&
        stored.RequestedAmount > 0 &&
        stored.ConfirmedTransferAmount > 0 &&
        stored.PreviouslyRefundedAmount >= 0 &&
        stored.ApprovedAmount >= 0 &&
        stored.CompletedAmount >= 0 &&
        stored.Status is "requested" or "approved" or "completed" or "rejected";

    /// <summary>
    /// TotalCount counts every visible row before paging. A negative skip is treated as 0, and take
    /// is clamped to 1..100. For example, with 250 visible rows, skip 200 and take 500 returns the
    /// last 50 rows with a total of 250.
    /// </summary>
    public static BankTransferRefundRequestListSnapshot PageVisible(
        IEnumerable<BankTransferRefundRequestSnapshot> rows,
        int skip,
        int take)
    {
        var visible = rows.Where(IsVisible).ToArray();
        var page = visible
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 100))
            .ToArray();
        return new BankTransferRefundRequestListSnapshot(page, visible.Length);
    }

    public static OwnerBankTransferRefundSnapshot Project(
        BankTransferRefundRequestSnapshot stored,
        bool includeAccountDetails)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // RefundableAmount is the remaining limit minus the completed amount, floored at 0. For
        // example, confirmed 50000 and previously refunded 10000 give a limit of 40000; with 15000
        // completed, 25000 is refundable. The account number is masked unless
        // includeAccountDetails is true.
        return new OwnerBankTransferRefundSnapshot
        {
            RequestId = stored.RequestId,
            OrderSummary = stored.OrderSummary,
            SeatLabel = stored.SeatLabel,
            OwnerName = stored.OwnerName,
            ConfirmedTransferAmount = stored.ConfirmedTransferAmount,
            PreviouslyRefundedAmount = stored.PreviouslyRefundedAmount,
            RequestedAmount = stored.RequestedAmount,
            ApprovedAmount = stored.ApprovedAmount,
            CompletedAmount = stored.CompletedAmount,
            RefundableAmount = Math.Max(0, RemainingLimit(stored) - Math.Max(0, stored.CompletedAmount)),
            RefundMethod = stored.RefundMethod,
            Status = stored.Status,
            BankName = stored.BankName,
            AccountNumber = includeAccountDetails
                ? stored.AccountNumber
                : BankTransferRefundDefaults.MaskAccountNumber(stored.AccountNumber),
            AccountHolderName = stored.AccountHolderName,
            RequestedAtUtc = stored.RequestedAtUtc,
            ApprovedAtUtc = stored.ApprovedAtUtc,
            RejectedAtUtc = stored.RejectedAtUtc,
            CompletedAtUtc = stored.CompletedAtUtc,
            PaymentReference = stored.PaymentReference,
            ProcessMemo = stored.ProcessMemo,
            ReasonText = BankTransferRefundReasonCodes.ToDisplayText(stored.ReasonCode),
            ReasonDetail = stored.ReasonDetail,
            RevisionToken = RevisionToken(stored),
            CanComplete = stored.Status == "approved" && IsPreparedBankTransfer(stored)
        };
    }

    /// <summary>
    /// Null collections hash as empty, and each collection is sorted ordinally, so the stored order
    /// does not change the token. Status, CompletedAmount, CompletedAtUtc, RejectedAtUtc,
    /// PaymentReference and ProcessMemo are left out, so changes to them keep the token the same.
    /// The anonymous property names and schemaVersion are part of the serialized JSON, so renaming
    /// either one invalidates every outstanding token.
    /// </summary>
    public static string RevisionToken(BankTransferRefundRequestSnapshot stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var canonical = new
        {
            schemaVersion = "owner-bank-transfer-refund-v1",
            stored.RequestId,
            stored.OrderId,
            stored.OrderKind,
            stored.SeatLabel,
            stored.OwnerMemberId,
            stored.OwnerName,
            stored.OrderSummary,
            stored.ConfirmedTransferAmount,
            stored.PreviouslyRefundedAmount,
            stored.RequestedAmount,
            stored.ApprovedAmount,
            stored.BankName,
            stored.AccountNumber,
            stored.AccountHolderName,
            stored.ReasonCode,
            stored.ReasonDetail,
            stored.ContactNumber,
            stored.RequestedAtUtc,
            stored.ApprovedAtUtc,
            stored.RefundMethod,
            stored.SourceKind,
            stored.SourceId,
            stored.IsCounterInitiated,
            stored.AffectsSales,
            stored.SalesRefundAmount,
            stored.DepositKeyToken,
            RelatedOrderIds = (stored.RelatedOrderIds ?? [])
                .OrderBy(static value => value, StringComparer.Ordinal).ToArray(),
            DepositKeyTokens = (stored.DepositKeyTokens ?? [])
                .OrderBy(static value => value, StringComparer.Ordinal).ToArray(),
            OrderRefundAmounts = (stored.OrderRefundAmounts ?? new Dictionary<string, int>())
                .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .Select(static pair => new { pair.Key, pair.Value })
                .ToArray(),
            ReservedTimeCoupons = (stored.ReservedTimeCoupons ?? [])
                .OrderBy(static coupon => coupon.CouponId, StringComparer.Ordinal)
                .ToArray()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(canonical);
        // A SHA-256 digest is 32 bytes, which gives 64 lowercase hex characters; the length check
        // in CreateCompletion relies on this.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static BankTransferRefundRequestProcessRequest CreateCompletion(
        BankTransferRefundRequestSnapshot stored,
        OwnerBankTransferRefundCompleteRequest request)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(request);
        // Completed rows also pass this check, but only when IsPreparedBankTransfer finds that
        // their completed amount equals the approved amount.
        if (!IsPreparedBankTransfer(stored) || stored.Status is not ("approved" or "completed"))
        {
            throw new InvalidOperationException("계좌 재입금으로 승인된 환불 준비 건만 이체 완료를 등록할 수 있습니다.");
        }
        var currentToken = RevisionToken(stored);
        // Token comparison is ordinal and case-sensitive, so an uppercase copy of a valid token is
        // rejected.
        if (string.IsNullOrWhiteSpace(request.ExpectedRevisionToken) ||
            request.ExpectedRevisionToken.Length != 64 ||
            !string.Equals(request.ExpectedRevisionToken, currentToken, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("환불 준비 금액 또는 계좌 정보가 변경되었습니다. 새로고침 후 실제 이체 내역과 다시 확인해 주세요.");
        }
        // Only the full approved amount can be completed. For example, with 25000 approved, a
        // submission of 24000 is rejected.
        if (request.Amount <= 0 || request.Amount != stored.ApprovedAmount)
        {
            throw new InvalidOperationException("준비된 환불 금액 전액과 실제 이체 금액이 같아야 완료를 등록할 수 있습니다.");
        }
        if (string.IsNullOrWhiteSpace(request.PaymentReference) || request.PaymentReference.Length > 60)
        {
            throw new InvalidOperationException("실제 이체 거래번호 또는 이체 확인 메모를 60자 이내로 입력해 주세요.");
        }
        if (request.Memo?.Length > 300 || request.ProcessedBy?.Length > 60)
        {
            throw new InvalidOperationException("환불 처리 메모 또는 담당자 이름이 너무 깁니다.");
        }
        var paymentReference = InputSecurity.NormalizePlainText(request.PaymentReference, 60, false);
        if (paymentReference.Length == 0)
        {
            throw new InvalidOperationException("실제 이체 확인 내용을 입력해 주세요.");
        }
        // The process request always carries the approved status and the bank-transfer method. A
        // blank ProcessedBy is replaced with a fixed default label before it is normalized.
        return new BankTransferRefundRequestProcessRequest(
            "approved",
            request.Amount,
            InputSecurity.NormalizePlainText(request.Memo, 300, true),
            paymentReference,
            InputSecurity.NormalizePlainText(string.IsNullOrWhiteSpace(request.ProcessedBy) ? "사장님 앱" : request.ProcessedBy, 60, false),
            "bank-transfer");
    }

    /// <summary>
    /// The subtraction is done in long to avoid overflow, and a negative previous refund counts as
    /// 0. Clamping to 0..int.MaxValue means the checked cast cannot throw. For example, confirmed
    /// 30000 and previously refunded 35000 gives -5000, which is clamped to 0.
    /// </summary>
    private static int RemainingLimit(BankTransferRefundRequestSnapshot stored) => checked((int)Math.Clamp(
        (long)stored.ConfirmedTransferAmount -
        Math.Max(0L, (long)stored.PreviouslyRefundedAmount),
        0L,
        int.MaxValue));

    /// <summary>
    /// A request is prepared when it was counter-initiated and the amounts nest: completed ≤
    /// approved ≤ requested ≤ remaining limit, with approved above 0. Approved rows must have
    /// nothing completed yet, and completed rows must have completed exactly the approved amount.
    /// An approval time and bank details are required, and the account number must contain at least
    /// six digits anywhere in it.
    /// </summary>
    private static bool IsPreparedBankTransfer(BankTransferRefundRequestSnapshot stored) =>
        IsVisible(stored) &&
        stored.IsCounterInitiated &&
        stored.PreviouslyRefundedAmount <= stored.ConfirmedTransferAmount &&
        stored.RequestedAmount <= RemainingLimit(stored) &&
        stored.ApprovedAmount > 0 &&
        stored.ApprovedAmount <= stored.RequestedAmount &&
        stored.ApprovedAmount <= RemainingLimit(stored) &&
        stored.CompletedAmount <= stored.ApprovedAmount &&
        (stored.Status != "approved" || stored.CompletedAmount == 0) &&
        (stored.Status != "completed" || stored.CompletedAmount == stored.ApprovedAmount) &&
        !string.IsNullOrWhiteSpace(stored.ApprovedAtUtc) &&
        !string.IsNullOrWhiteSpace(stored.BankName) &&
        (stored.AccountNumber ?? string.Empty).Count(char.IsDigit) >= 6 &&
        !string.IsNullOrWhiteSpace(stored.AccountHolderName);
}
