namespace ElbeDex;

/// <summary>
/// Counter payment history query: Period is a preset such as "recent-24h"; empty filters match
/// everything; Page is 1-based.
/// </summary>
public sealed record CounterPaymentQueryRequest(
    string Period,
    string PaymentMethod,
    string Kind,
    string SearchText,
    int Page,
    int PageSize);

public sealed record CounterPaymentQueryResult(
    IReadOnlyList<CounterPaymentSnapshot> Payments,
    int TotalCount,
    int Page,
    int PageSize)
{
    public static CounterPaymentQueryResult Empty(CounterPaymentQueryRequest request) =>
        new(Array.Empty<CounterPaymentSnapshot>(), 0, request.Page, request.PageSize);
}

/// <summary>Moves a guest's unused passes to another guest number (GuestPassInheritancePolicy).</summary>
public sealed record GuestPassInheritanceRequest(
    string SourceGuestNumber,
    string TargetGuestNumber,
    string? TargetPcNumber = null);

public sealed record GuestPassInheritanceResult(
    string SourceGuestNumber,
    string TargetGuestNumber,
    int TransferredMinutes,
    int TransferredValueAmount,
    int TransferredCouponCount,
    int TargetRemainingMinutes,
    int TargetRemainingValueAmount);

/// <summary>Live remaining time of every seat; Reason is one of SeatLiveRemainingReasons.</summary>
public sealed record SeatLiveRemainingResult(IReadOnlyList<SeatLiveRemainingItem> Seats);

public sealed record SeatLiveRemainingItem(
    string PcNumber,
    string Reason,
    LiveRemainingTimeSnapshot? LiveRemainingTime);

/// <summary>One order paid within a grouped wireless payment, at the revision it was paid.</summary>
public sealed record WirelessGroupedPaymentMember(string OrderId, int Amount, string Revision);

public sealed record ClientSecureSessionRequest(
    string PcNumber,
    string DeviceCredential = "",
    string PreviousSessionToken = "");

/// <summary>A central member account as shown to staff, without credentials.</summary>
public sealed record CentralMemberAccountViewSnapshot(
    string MemberId,
    string Grade,
    string BusinessReviewStatus);
