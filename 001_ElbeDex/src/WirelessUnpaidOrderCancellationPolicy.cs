/*
 * Checks and fingerprints requests to cancel an unpaid wireless order, and decides whether a
 * stored order may be canceled. A request must pass IsValidRequest, and RequestHash gives a stable
 * key for that exact request content. BlockReason returns null when cancellation is allowed, or a
 * user-facing message otherwise.
 */
using System.Text.Json;
using System.Security.Cryptography;
using static ElbeDex.WirelessOrderEditingPolicy;

namespace ElbeDex;

public sealed record WirelessUnpaidOrderCancelResult(
    bool Canceled, ProductOrderRecordSnapshot Order, string Revision, bool Replayed);

public static class WirelessUnpaidOrderCancellationPolicy
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A request is valid only if all of these hold: the device kind is "app", and the device id is
    /// non-blank, at most 120 characters and unchanged by normalization. The operation id must
    /// parse as a GUID, the revision must be exactly 64 hex digits, the amount must be positive,
    /// both verification flags must be set, and the request must pass IsRecentOperation.
    /// </summary>
    public static bool IsValidRequest(WirelessUnpaidOrderCancelRequest request, DateTime utcNow) =>
        request.DeviceKind == "app" &&
        !string.IsNullOrWhiteSpace(request.DeviceId) &&
        request.DeviceId.Length <= 120 &&
        request.DeviceId == InputSecurity.NormalizeIdentifier(request.DeviceId, 120) &&
        Guid.TryParse(request.OperationId, out _) &&
        request.ExpectedRevision is { Length: 64 } &&
        request.ExpectedRevision.All(Uri.IsHexDigit) &&
        request.ExpectedAmount > 0 &&
        request.TerminalVerified &&
        request.CounterVerified &&
        IsRecentOperation(request.RequestedAtUtc, utcNow);

    /// <summary>
    /// Serializes the whole request with web (camelCase) settings, SHA-256 hashes it and
    /// hex-encodes the result, so changing any serialized field gives a different key.
    /// </summary>
    public static string RequestHash(WirelessUnpaidOrderCancelRequest request) =>
        "unpaid-cancel:" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));

    public static string? BlockReason(
        ProductOrderRecordSnapshot order, bool hasAuthorization,
        bool hasSingleHold, bool hasGroupedHold)
    {
        // Holds are checked before the order is read at all, so a held order is blocked even if it
        // is otherwise unpaid.
        if (hasSingleHold)
            return "결제 잠금을 먼저 해제해 주세요. 승인 여부가 확인되지 않은 주문은 취소할 수 없습니다.";
        if (hasGroupedHold)
            return "모아 결제 중인 주문은 미결제 주문으로 취소할 수 없습니다.";

        var current = ProductOrderDefaults.NormalizeRecord(order);
        // Clearing UsageEndedAtUtc keeps an ended usage from being, by itself, the reason the
        // editing policy blocks the order.
        var closedOrderBlock = WirelessOrderEditingPolicy.BlockReason(current with { UsageEndedAtUtc = "" }, hasAuthorization);
        // For example, no cash received, no refunds, no bonus granted, one item and a total of
        // 5000 counts as unpaid.
        var unpaid = (current.CashReceivedAmount is null or <= 0
            && !current.TimePaymentRefunded
            && !current.MileagePaymentRefunded
            && string.IsNullOrWhiteSpace(current.ProductBonusGrantedAtUtc)
            && current.Items.Count > 0
            && current.TotalAmount > 0);
        return closedOrderBlock is null && unpaid
            ? null
            : "승인·결제·환불 기록이 있거나 이미 완료·취소된 주문입니다. 상품 대금을 받지 않은 일반 주문만 취소할 수 있습니다.";
    }

}
