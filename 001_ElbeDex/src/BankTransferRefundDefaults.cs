/*
 * Cleans refund request records and validates customer refund submissions before they are stored
 * or shown. Normalize rebuilds a whole snapshot field by field. It pulls every amount back into
 * the range the confirmed transfer allows, trims text to the length limits declared here, and
 * rewrites timestamps as UTC round-trip strings. TryValidateSubmission runs its checks in a fixed
 * order and stops at the first failure with a user-facing message. The mask helpers hide all but
 * the last four digits of account and contact numbers for display.
 */
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static class BankTransferRefundDefaults
{
    /// <summary>
    /// Length caps shared by Normalize, TryValidateSubmission and the account and contact
    /// normalizers, so stored and validated values obey the same limits.
    /// </summary>
    public const int MaxReasonDetailLength = 300;
    public const int MaxAccountNumberLength = 30;
    public const int MaxHolderNameLength = 30;
    public const int MaxBankNameLength = 30;
    public const int MaxContactLength = 20;
    public const int MaxMemoLength = 300;
    public const int MaxPaymentReferenceLength = 60;

    /// <summary>
    /// Returns a copy; the input record is not modified. Amounts are clamped in dependency order.
    /// Example: confirmed 10,000 and previously refunded 12,000 clamps the refunded amount to
    /// 10,000, which leaves a maximum of 0, so a requested 5,000 becomes 0.
    /// </summary>
    public static BankTransferRefundRequestSnapshot Normalize(BankTransferRefundRequestSnapshot request)
    {
        var confirmedAmount = Math.Max(0, request.ConfirmedTransferAmount);
        var previouslyRefundedAmount = Math.Clamp(request.PreviouslyRefundedAmount, 0, confirmedAmount);
        // Upper bound for requested, approved and completed amounts; OrderRefundAmounts and
        // SalesRefundAmount are capped by the full confirmed amount instead.
        var maximumRequestAmount = Math.Max(0, confirmedAmount - previouslyRefundedAmount);
        // Any RefundMethod other than exactly "cash" becomes "bank-transfer", and unknown source
        // kinds fall back to "order". In the order-refund map, non-positive values are dropped,
        // keys differing only by case merge with the first entry winning, and keys that normalize
        // to empty are discarded.
        return request with
        {
            RequestId = InputSecurity.NormalizeIdentifier(request.RequestId, 80,
                Guid.NewGuid().ToString("N")),
            OrderId = InputSecurity.NormalizeIdentifier(
                request.OrderId,
                80,
                string.Empty),
            OrderKind = InputSecurity.NormalizeIdentifier(request.OrderKind, 40, string.Empty),
            SeatLabel = InputSecurity.NormalizeIdentifier(request.SeatLabel, 80, "-"),
            OwnerMemberId = InputSecurity.NormalizeMemberIdentifier(request.OwnerMemberId,
                80, string.Empty),
            OwnerName = InputSecurity.NormalizePlainText(request.OwnerName, MaxPaymentReferenceLength,
                allowLineBreaks: true),
            OrderSummary = InputSecurity.NormalizePlainText(request.OrderSummary, 200, allowLineBreaks: true),
            ConfirmedTransferAmount = confirmedAmount,
            PreviouslyRefundedAmount = previouslyRefundedAmount,
            RequestedAmount = Math.Clamp(request.RequestedAmount, 0, maximumRequestAmount),
            ApprovedAmount = Math.Clamp(request.ApprovedAmount, 0, maximumRequestAmount),
            CompletedAmount = Math.Clamp(request.CompletedAmount, 0, maximumRequestAmount),
            ReasonCode = BankTransferRefundReasonCodes.Normalize(request.ReasonCode),
            ReasonDetail = InputSecurity.NormalizePlainText(request.ReasonDetail, MaxReasonDetailLength,
                allowLineBreaks: false),
            BankName = InputSecurity.NormalizePlainText(request.BankName, MaxBankNameLength, allowLineBreaks: true),
            AccountNumber = NormalizeAccountNumber(request.AccountNumber),
            AccountHolderName = InputSecurity.NormalizePlainText(request.AccountHolderName, MaxHolderNameLength,
                allowLineBreaks: true),
            ContactNumber = NormalizeContactNumber(request.ContactNumber),
            Status = BankTransferRefundRequestStatuses.Normalize(request.Status),
            RequestedAtUtc = NormalizeTimestamp(request.RequestedAtUtc),
            ApprovedAtUtc = NormalizeTimestamp(request.ApprovedAtUtc),
            RejectedAtUtc = NormalizeTimestamp(request.RejectedAtUtc),
            CompletedAtUtc = NormalizeTimestamp(request.CompletedAtUtc),
            ProcessedBy = InputSecurity.NormalizePlainText(request.ProcessedBy, MaxPaymentReferenceLength,
                allowLineBreaks: true),
            ProcessMemo = InputSecurity.NormalizePlainText(request.ProcessMemo, MaxMemoLength, allowLineBreaks: false),
            PaymentReference = InputSecurity.NormalizePlainText(request.PaymentReference, MaxPaymentReferenceLength,
                allowLineBreaks: true),
            DepositKeyToken = InputSecurity.NormalizeIdentifier(request.DepositKeyToken, 80,
                string.Empty),
            RefundMethod = request.RefundMethod == "cash" ? "cash" : "bank-transfer",
            SourceKind = CounterBankTransferRefundTargetKinds.IsKnown(request.SourceKind) ? request.SourceKind : "order",
            SourceId = InputSecurity.NormalizeExternalText(request.SourceId, 300,
                allowLineBreaks: false),
            RelatedOrderIds = (request.RelatedOrderIds ?? [])
                .Select(id => InputSecurity.NormalizeIdentifier(id, 80, string.Empty))
                .Where(id => id.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            DepositKeyTokens = (request.DepositKeyTokens ?? [])
                .Select(id => InputSecurity.NormalizeIdentifier(id, 80, string.Empty))
                .Where(id => id.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ReservedTimeCoupons = request.ReservedTimeCoupons ?? [],
            SalesRefundAmount = request.SalesRefundAmount is { } salesAmount
                ? Math.Clamp(salesAmount, 0, confirmedAmount)
                : null,
            OrderRefundAmounts = (request.OrderRefundAmounts ?? new Dictionary<string, int>())
                .Where(pair => pair.Value > 0)
                .GroupBy(pair => InputSecurity.NormalizeIdentifier(
                        pair.Key,
                        80,
                        string.Empty),
                    StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Key.Length > 0)
                .ToDictionary(group => group.Key, group => Math.Clamp(group.First().Value, 0, confirmedAmount), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Keeps digits and hyphens only, then cuts to 30 characters. For example, "123-45 6789"
    /// becomes "123-456789". char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    public static string NormalizeAccountNumber(string accountNumber)
    {
        var digits = new string((accountNumber ?? string.Empty).Where(ch => char.IsDigit(ch) || ch == '-').ToArray());
        return digits.Length <= MaxAccountNumberLength ? digits : digits[..MaxAccountNumberLength];
    }

    /// <summary>
    /// Same filtering as NormalizeAccountNumber, but capped at MaxContactLength.
    /// </summary>
    public static string NormalizeContactNumber(string contactNumber)
    {
        var digits = new string((contactNumber ?? string.Empty).Where(ch => char.IsDigit(ch) || ch == '-').ToArray());
        return digits.Length <= MaxContactLength ? digits : digits[..MaxContactLength];
    }

    /// <summary>
    /// Hyphens are dropped before masking. For example, "110-123-456789" has 12 digits and becomes
    /// "********6789"; four or fewer digits are fully starred.
    /// </summary>
    public static string MaskAccountNumber(string accountNumber)
    {
        var digits = new string((accountNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        return digits.Length <= 4
            ? new string('*', digits.Length)
            : new string('*', digits.Length - 4) + digits[^4..];
    }

    /// <summary>
    /// Same masking rule as MaskAccountNumber, applied to contact numbers.
    /// </summary>
    public static string MaskContactNumber(string contactNumber)
    {
        var digits = new string((contactNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        return digits.Length <= 4
            ? new string('*', digits.Length)
            : new string('*', digits.Length - 4) + digits[^4..];
    }

    /// <summary>
    /// On failure, normalized stays null and error holds the first failing check's message; callers
    /// must read normalized only after a true result.
    /// </summary>
    public static bool TryValidateSubmission(
        BankTransferRefundRequestSubmission submission,
        int refundableAmount,
        out BankTransferRefundRequestSubmission normalized,
        out string error)
    {
        normalized = null!;
        error = string.Empty;
        if (submission == null)
        {
            error = "환불 신청 내용을 확인하지 못했습니다.";
            return false;
        }

        var bank = InputSecurity.NormalizePlainText(submission.BankName, MaxBankNameLength, allowLineBreaks: true);
        if (bank.Length == 0)
        {
            error = "환불받을 은행을 선택해 주세요.";
            return false;
        }

        var account = NormalizeAccountNumber(submission.AccountNumber);
        // Hyphens are kept in the value but not counted, so at least 6 real digits are required.
        if (account.Count(char.IsDigit) < 6)
        {
            error = "환불받을 계좌번호를 정확히 입력해 주세요.";
            return false;
        }

        var holder = InputSecurity.NormalizePlainText(submission.AccountHolderName, MaxHolderNameLength,
            allowLineBreaks: true);
        if (holder.Length < 2)
        {
            error = "예금주 이름을 입력해 주세요.";
            return false;
        }

        var contact = NormalizeContactNumber(submission.ContactNumber);
        // At least 9 digits are required after filtering; hyphens do not count.
        if (contact.Count(char.IsDigit) < 9)
        {
            error = "연락처를 정확히 입력해 주세요.";
            return false;
        }

        var requestedAmount = Math.Max(0, submission.RequestedAmount);
        // A negative refundable amount is treated as 0, which selects the "nothing refundable"
        // message instead of a range message.
        var safeRefundableAmount = Math.Max(0, refundableAmount);
        if (requestedAmount <= 0 || requestedAmount > safeRefundableAmount)
        {
            error = safeRefundableAmount > 0
                ? $"환불 요청 금액은 1원 이상 {safeRefundableAmount:N0}원 이하로 입력해 주세요."
                : "환불 가능한 금액이 없습니다.";
            return false;
        }

        var reasonCode = BankTransferRefundReasonCodes.Normalize(submission.ReasonCode);
        var reasonDetail = InputSecurity.NormalizePlainText(submission.ReasonDetail, MaxReasonDetailLength,
            allowLineBreaks: false);
        // Only the "other" reason code requires a detail of at least 2 non-blank characters.
        if (string.Equals(reasonCode, "other", StringComparison.Ordinal) &&
            reasonDetail.Trim().Length < 2)
        {
            error = "환불 사유를 입력해 주세요.";
            return false;
        }

        // The normalized submission carries the cleaned values, so downstream code does not
        // re-normalize.
        normalized = new BankTransferRefundRequestSubmission(
            InputSecurity.NormalizeIdentifier(submission.OrderId, 80,
                string.Empty),
            requestedAmount,
            reasonCode,
            reasonDetail,
            bank,
            account,
            holder,
            contact);
        return true;
    }

    /// <summary>
    /// Null or unparsable input yields an empty string. A parsed value without offset information
    /// has Unspecified kind, and ToUniversalTime treats it as local time before converting.
    /// </summary>
    private static string NormalizeTimestamp(string? value)
    {
        if (!DateTime.TryParse(value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var timestamp))
        {
            return string.Empty;
        }

        return timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
