/*
 * Static policy rules for seat payment flows: header names and limits, SHA-256 hashing, random
 * token creation and format checks, input validation and order eligibility. Validation methods
 * return nothing on success and throw DranedorException with an error code and a status number
 * (400 for bad input, 409 for state or approval conflicts). Token, revision and session identity
 * values all come from Hash, so each is 64 uppercase hex characters. ValidateSelection relies on
 * Identifier for each id. ValidateResult checks a payment result against its stored intent before
 * the result is used.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public static class DranedorPolicy
{
    public const string TokenHeader = "X-PcCafe-Dranedor-Token";
    public const string StaffHeader = "X-PcCafe-Dranedor-Staff";
    public const string PaymentProviderHeader = "X-PcCafe-Dranedor-Payment-Provider";
    public const int MaxSeats = 500;
    public static readonly TimeSpan ClaimWindow = TimeSpan.FromMinutes(30);
    public const string ManagementStaffPassword = "management";
    public const string TerminalNotCanceled = "TERMINAL_NOT_CANCELED";
    public const string StaffConfirmedCancel = "STAFF_CONFIRMED";
    public const string CancelStaffResolved = "cancel-staff-resolved";
    public const string ApprovedNotApplied = "approved-not-applied";
    public static readonly TimeSpan AutoReleaseAfter = TimeSpan.FromMinutes(6);
    public static readonly TimeSpan CancelReviewAfter = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Any change in a serialized property of the plan gives a new revision string, so equal
    /// revisions mean equal serialized plans.
    /// </summary>
    public static string RatePlanRevision(RatePlanSnapshot plan)
        => Hash(JsonSerializer.Serialize(plan));
    /// <summary>
    /// Produces 32 random bytes as 64 uppercase hex characters, the shape IsToken accepts; IsToken
    /// also accepts lowercase hex.
    /// </summary>
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static bool IsToken(string? value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Only 6 to 8 ASCII digits pass: "123456" passes, while "12345" and "12a456" fail.
    /// </summary>
    public static bool IsStaffPassword(string? value)
        => value is { Length: >= 6 and <= 8 } && value.All(char.IsAsciiDigit);
    public static bool Locks(string status)
        => status is "prepared" or "processing" or "needs-review";

    /// <summary>
    /// Keeps up to the first two characters and appends five stars, so "AB1234" becomes "AB*****"
    /// and "A" becomes "A*****"; null or empty gives an empty string. No whitespace is trimmed.
    /// </summary>
    public static string MaskMemberId(string? value)
    {
        var trimmed = value ?? string.Empty;
        return trimmed.Length == 0
            ? string.Empty
            : trimmed[..Math.Min(2, trimmed.Length)] + "*****";
    }

    /// <summary>
    /// The cast drops the fraction, so 90.5 minutes gives 90. A time that ParseUtc returns as null,
    /// or one not before nowUtc, gives 0.
    /// </summary>
    public static int MinutesSince(string? orderedAtUtc, DateTime nowUtc)
    {
        var ordered = TeamRoomDefaults.ParseUtc(orderedAtUtc);
        return ordered is { } start && nowUtc > start
            ? (int)Math.Min(int.MaxValue, (nowUtc - start).TotalMinutes)
            : 0;
    }

    /// <summary>
    /// Trims and returns the value; empty, longer than max, or containing any control character
    /// throws invalid-input.
    /// </summary>
    public static string Identifier(string? value, int max = 80)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 || trimmed.Length > max || trimmed.Any(char.IsControl)
            ? throw new DranedorException("invalid-input", "입력 정보를 확인해 주세요.", 400)
            : trimmed;
    }

    public static void ValidateSelection(DranedorPrepareRequest request)
    {
        Identifier(request.SeatNumber, 32);
        Identifier(request.RequestId);
        // Both lists must be present, with at most 100 request ids, at most one product id, at
        // least one id overall, and no duplicate request ids by ordinal comparison. Two request
        // ids and no product pass; empty lists on both sides fail.
        if (request.RequestIds is null || request.ProductIds is null
            || request.RequestIds.Count > 100 || request.ProductIds.Count > 1
            || request.RequestIds.Count + request.ProductIds.Count == 0
            || request.RequestIds.Distinct(StringComparer.Ordinal).Count() != request.RequestIds.Count)
            throw new DranedorException("invalid-selection", "결제할 요청을 다시 선택해 주세요.", 400);
        foreach (var requestId in request.RequestIds.Concat(request.ProductIds))
            Identifier(requestId);
    }

    public static void ValidateResult(DranedorIntentRecord intent, DranedorPaymentResult? result)
    {
        // Every approval field is checked against the intent and a fixed format. The approval date
        // must be 6 to 14 digits and also parse in one of four layouts, so only 6, 8, 12 or 14
        // digits can pass. A masked card number may hold at most 10 digits and needs a star once
        // it has more than 4: "1234********5678" passes, while "12345678" fails.
        var invalid = result is null || !result.Success || result.ResponseCode != "0000"
            || result.Amount <= 0 || result.Amount != intent.Amount
            || result.TraceNumber != intent.TerminalTransactionId
            || result.ProviderId is not ("nice-nvcat" or "nice-apppos")
            || string.IsNullOrWhiteSpace(result.PaymentMethod)
            || VanPaymentMethods.Normalize(result.PaymentMethod) != "card"
            || result.ApprovalNumber is not { Length: >= 1 and <= 20 }
            || !result.ApprovalNumber.All(char.IsAsciiDigit)
            || result.ApprovalDate is not { Length: >= 6 and <= 14 }
            || !result.ApprovalDate.All(char.IsAsciiDigit)
            || !DateTime.TryParseExact(result.ApprovalDate, ["yyMMdd", "yyyyMMdd",
                "yyMMddHHmmss", "yyyyMMddHHmmss"], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _)
            || result.CardMaskedNumber is null || result.CardName is null
            || result.CardMaskedNumber.Length > 32 || result.CardName.Length > 80
            || result.CardName.Any(char.IsControl)
            || result.CardMaskedNumber.Any(char.IsControl)
            || result.CardMaskedNumber.Count(char.IsAsciiDigit) > 10
            || (result.CardMaskedNumber.Count(char.IsAsciiDigit) > 4
                && !result.CardMaskedNumber.Contains('*'));
        if (invalid)
            throw new DranedorException("approval-mismatch",
                "승인 결과를 확인할 수 없습니다. 카운터에서 확인해 주세요.", 409);
    }

    public static string SessionIdentity(SeatLayoutSnapshot seat)
    {
        if (seat.AssignedMember is null || string.IsNullOrWhiteSpace(seat.AssignedMember.MemberId)
            || string.IsNullOrWhiteSpace(seat.EntryTime))
            throw new DranedorException("inactive-seat", "이용 중인 좌석을 다시 확인해 주세요.", 409);
        // The identity changes when the same member enters the seat again at a different entry
        // time.
        return Hash($"{seat.AssignedMember.MemberId.Trim()}|{seat.EntryTime.Trim()}");
    }

    /// <summary>
    /// The payment method must be card after removing spaces and lowercasing. The bitwise OR is
    /// zero only when all three deducted amounts are zero. Line totals are summed as long, so
    /// 2×1500 + 1×2000 must equal a TotalAmount of 5000.
    /// </summary>
    public static bool IsEligibleOrder(ProductOrderRecordSnapshot order) =>
        order.OrderKind == "product" && !order.IsPrepaid && order.TotalAmount > 0
        && order.PaymentMethod?.Replace(" ", string.Empty).ToLowerInvariant() is "card" or "카드"
        && order.Status is "ordered" or "selling"
        && string.IsNullOrWhiteSpace(order.CancellationType)
        && (order.MileageUsedAmount | order.ProductMileageUsedAmount
            | order.TimePaymentDeductedAmount) == 0
        && order.Items.Count is > 0 and <= 100
        && order.Items.All(line => line.Quantity > 0 && line.UnitPrice >= 0)
        && order.Items.Sum(line => (long)line.Quantity * line.UnitPrice) == order.TotalAmount;
}
