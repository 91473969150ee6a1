/*
 * Defines request and response records for guest numbers and time-coupon consumption, plus helpers
 * for mileage transaction kinds. Normalize reduces any input kind to one of three constants.
 * ResolveOperationLogKind infers a kind from marker text in a mileage operation log's title and
 * detail. MatchesOperationLog compares that inferred kind with a normalized requested kind.
 */
namespace ElbeDex;

public sealed record GuestNumberIssueResponse(
    string GuestNumber,
    string ClaimId = "",
    string ExpiresAtUtc = "");

public sealed record GuestNumberReleaseRequest(
    string GuestNumber,
    string ClaimId);

public static class MemberMileageTransactionKinds
{
    public const string Charge = "charge";
    public const string Use = "use";
    public const string Withdraw = "withdraw";

    public static string Normalize(string? kind)
    {
        var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
        // Null, empty or unknown input falls back to charge, so " USE " becomes "use" but "refund"
        // becomes "charge".
        return normalized is Use or Withdraw ? normalized : Charge;
    }

    public static bool MatchesOperationLog(OperationLogSnapshot log, string requestedKind)
    {
        var resolvedKind = ResolveOperationLogKind(log);
        // A log that resolves to empty never matches, even though Normalize turns any requested
        // kind into at least "charge".
        return !string.IsNullOrWhiteSpace(resolvedKind) &&
            string.Equals(resolvedKind, Normalize(requestedKind), StringComparison.OrdinalIgnoreCase);
    }

    public static string ResolveOperationLogKind(OperationLogSnapshot log)
    {
        if (log is null || !string.Equals(log.LogKind, "mileage", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var text = $"{log.Title} {log.Detail}";
        // Withdraw is checked before use and charge, so text holding several markers takes the
        // first kind found in this order.
        if (ContainsMileageAction(text, "마일리지 출금", "mileage withdraw"))
        {
            return Withdraw;
        }

        if (ContainsMileageAction(text, "마일리지 사용", "mileage use"))
        {
            return Use;
        }

        return ContainsMileageAction(text, "마일리지 적립", "mileage charge", "mileage earn")
            ? Charge
            : string.Empty;
    }

    private static bool ContainsMileageAction(string text, params string[] markers)
    {
        // The match is a case-insensitive substring test that succeeds if any one marker appears.
        return markers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record TimeCouponConsumeRequest(
    string OwnerType,
    string OwnerId,
    int UsedMinutes,
    bool FinalizePartialUsage);

public sealed record TimeCouponValueConsumeRequest(
    string OwnerType,
    string OwnerId,
    int ValueAmount,
    string UsageScope = "all",
    bool DeductAtLeast = false);

public sealed record TimeCouponFinalSettlementConsumeRequest(
    string OwnerType,
    string OwnerId,
    int ActualUsedMinutes,
    int MinimumChargeMinutes,
    int SettledMinutes,
    List<int> PendingDeductionAmounts,
    int SessionStartUsedValueAmount = 0,
    bool ConsumeAllRemainingTime = false,
    string StaffName = "",
    SeatLayoutSnapshot? RuntimeSeatSnapshot = null,
    bool IsAutomaticSettlement = false,
    string SessionGeneration = "",
    string UsageEndAutomaticReason = "");
