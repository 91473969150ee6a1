/*
 * Decides whether a wireless single-payment lock may be released, returning a user-facing refusal
 * reason or null. Separately, it detects a recorded authorization approval.
 */
namespace ElbeDex;

public static class WirelessSinglePaymentLockRecoveryPolicy
{
    public static bool HasRecordedApproval(IEnumerable<VanPaymentTransactionSnapshot> transactions)
    {
        // An authorize action counts if it succeeded, or if its provider passes IsKpn and it has a
        // non-blank approval number. An empty list gives false.
        return transactions.Any(transaction =>
            string.Equals(transaction.Action, "authorize", StringComparison.OrdinalIgnoreCase)
            && (transaction.Success || (VanProviderIds.IsKpn(transaction.ProviderId) && !string.IsNullOrWhiteSpace(transaction.ApprovalNumber))));
    }

    public static string? BlockReason(
        ProductOrderRecordSnapshot? order,
        bool hasAuthorization,
        bool isGroupedLocked,
        string? heldRevision,
        int heldAmount,
        string heldDeviceKind = "app")
    {
        if (order is null)
        {
            return "주문을 찾을 수 없습니다. 관리자에게 결제 기록 확인을 요청해 주세요.";
        }

        if (isGroupedLocked)
        {
            return "모아 결제 중인 주문은 이 화면에서 잠금을 해제할 수 없습니다.";
        }

        var normalizedCurrent = ProductOrderDefaults.NormalizeRecord(order);
        // Editing rules run on a copy with UsageEndedAtUtc cleared, so ending usage alone does not
        // block release, but recorded approvals or payments do.
        var recordedUsageBaseline = normalizedCurrent with { UsageEndedAtUtc = "" };
        var currentBlockReason = WirelessOrderEditingPolicy.BlockReason(
            recordedUsageBaseline,
            hasAuthorization);
        if (currentBlockReason is not null)
        {
            return $"승인·결제·정산 기록이 있어 미승인 잠금을 해제할 수 없습니다. {currentBlockReason}";
        }

        // A lock taken before usage ended still matches the order through the usage-cleared
        // revision.
        var orderMatchesHeldRevision = WirelessOrderEditingPolicy.Revision(normalizedCurrent) == heldRevision
            || (!string.IsNullOrWhiteSpace(normalizedCurrent.UsageEndedAtUtc)
                && WirelessOrderEditingPolicy.Revision(recordedUsageBaseline) == heldRevision);
        // Counter locks may cover part of the total, while app locks must equal it. With a total
        // of 10000, a counter lock of 4000 passes but an app lock of 4000 is refused.
        if (heldDeviceKind is not ("app" or "counter")
            || heldAmount <= 0
            || heldAmount > normalizedCurrent.TotalAmount
            || (heldDeviceKind == "app" && normalizedCurrent.TotalAmount != heldAmount)
            || !orderMatchesHeldRevision)
        {
            return "잠금 이후 주문 상품·옵션·금액이 변경되었습니다. 결제 기록을 먼저 확인해 주세요.";
        }

        return null;
    }
}
