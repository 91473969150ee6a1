/*
 * Checks which product orders may be paid together by card in one grouped payment, and checks the
 * terminal's reply before it is accepted. A selection passes ValidateSelection only when every
 * order passes IsEligible. Revision hashes an order's normalized record, so a change to any
 * serialized field gives a different value. Once a group exists, ValidateCallback matches a VAN
 * transaction against the group's amount, id, device and terminal kind.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Holds one grouped payment. The approval, card and cancel fields default to empty strings, and
/// TerminalKind selects the provider checks in ValidateCallback.
/// </summary>
public sealed record WirelessGroupedPaymentSnapshot(
    string GroupId,
    string RequestId,
    string DeviceId,
    string DeviceName,
    string State,
    int TotalAmount,
    string CreatedAtUtc,
    IReadOnlyList<WirelessGroupedPaymentMember> Members,
    string ApprovalNumber = "",
    string ApprovalDate = "",
    string AuthorizationTransactionId = "",
    string CardMaskedNumber = "",
    string CardName = "",
    string TerminalKind = "wireless",
    string ApprovedAtUtc = "",
    string CanceledAtUtc = "",
    string CancelApprovalNumber = "",
    string StartedServerInstanceId = "",
    string StartedDeviceSessionId = "",
    string NoChargeConfirmedAtUtc = "",
    bool NoChargeRecoveryAvailable = false,
    bool CancelConfirmedByStaff = false);

public static class WirelessGroupedPaymentPolicy
{
    public const string GroupPrefix = "WGP-";

    /// <summary>
    /// A null id is read as empty, so it is never a group id; the prefix check ignores case.
    /// </summary>
    public static bool IsGroupId(string? id)
        => (id ?? "").StartsWith(GroupPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool LocksOrder(WirelessGroupedPaymentSnapshot group)
        => group.State is "reserved" or "processing" or "approved" or "canceling";

    public static bool CanConfirmNoCharge(WirelessGroupedPaymentSnapshot group, string serverInstanceId, string deviceSessionId)
        => false;

    /// <summary>
    /// Requires an unpaid card product order with no mileage or time deductions, whose line totals
    /// add up exactly to TotalAmount; the line sum is taken in long so quantity times price cannot
    /// overflow.
    /// </summary>
    public static bool IsEligible(ProductOrderRecordSnapshot order)
    {
        var ok = string.Equals(order.OrderKind, "product", StringComparison.OrdinalIgnoreCase)
            && WirelessOrderEditingPolicy.BlockReason(order, false) is null
            && order.Status is "ordered" or "selling";
        ok = ok && !order.IsPrepaid && order.TotalAmount > 0;
        // Spaces are removed and the text lowercased, so " Card " matches.
        ok = ok && (order.PaymentMethod ?? "").Replace(" ", "").ToLowerInvariant() is "카드" or "card";
        return ok
            && order.MileageUsedAmount == 0
            && order.ProductMileageUsedAmount == 0
            && order.TimePaymentDeductedAmount == 0
            && order.Items.Count > 0
            && order.Items.All(line => line.Quantity > 0 && line.UnitPrice >= 0)
            && order.Items.Sum(line => (long)line.Quantity * line.UnitPrice) == order.TotalAmount;
    }

    /// <summary>
    /// Uppercase hex of a SHA-256 hash over the JSON of the normalized record.
    /// </summary>
    public static string Revision(ProductOrderRecordSnapshot order)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ProductOrderDefaults.NormalizeRecord(order)))));

    public static void ValidateSelection(IReadOnlyList<ProductOrderRecordSnapshot> orders)
    {
        // Ids are compared ignoring case, so "A1" and "a1" count as a duplicate and fail.
        if (orders.Count is < 2 or > 5 || orders.Select(x => x.OrderId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != orders.Count)
            throw new InvalidOperationException("서로 다른 카드 미결제 주문 2~5건을 선택해 주세요.");
        if (orders.Any(order => !IsEligible(order)))
            throw new InvalidOperationException("이미 결제되었거나 변경된 주문이 있습니다. 주문목록을 새로 확인해 주세요.");
        // Summed in long: five orders of 500,000,000 give 2,500,000,000, above int.MaxValue, so
        // this throws instead of wrapping.
        if (orders.Sum(order => (long)order.TotalAmount) > int.MaxValue)
            throw new InvalidOperationException("모아 결제 금액이 허용 범위를 초과했습니다.");
    }

    public static void ValidateCallback(WirelessGroupedPaymentSnapshot group, VanPaymentTransactionSnapshot transaction, bool cancel)
    {
        // Wired terminals must use nice-nvcat and carry a VAN trace number. Other terminals must
        // use nice-apppos and include hashVerified=true as one semicolon-separated field. The
        // approval number must be 1 to 20 digits.
        if (!transaction.Success || transaction.Amount != group.TotalAmount || !string.Equals(transaction.OrderId, group.GroupId, StringComparison.OrdinalIgnoreCase) || !string.Equals(transaction.SourceDeviceId, group.DeviceId, StringComparison.Ordinal) || transaction.ResponseCode != "0000" || string.IsNullOrWhiteSpace(transaction.PaymentMethod) || VanPaymentMethods.Normalize(transaction.PaymentMethod) != "card" || transaction.ProviderId != (group.TerminalKind == "wired" ? "nice-nvcat" : "nice-apppos") || (group.TerminalKind != "wired" && !(transaction.RawResponseSummary ?? "").Split(';', StringSplitOptions.None).Any(field => field.Equals("hashVerified=true", StringComparison.OrdinalIgnoreCase))) || (group.TerminalKind == "wired" && string.IsNullOrWhiteSpace(transaction.VanTraceNumber)) || string.IsNullOrWhiteSpace(transaction.ApprovalNumber) || !transaction.ApprovalNumber.All(char.IsDigit) || transaction.ApprovalNumber.Length > 20 || !string.Equals(transaction.Action, cancel ? "cancel" : "authorize", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("모아 결제 승인번호·금액·기기 정보를 확인할 수 없습니다.");
        // 그룹행의 원승인 transactionId를 정확히 요구한다.
        if (cancel && !string.Equals(transaction.OriginalTransactionId, group.AuthorizationTransactionId, StringComparison.Ordinal))
            throw new InvalidOperationException("원래 모아 결제의 전체 승인만 취소할 수 있습니다.");
    }
}
