namespace ElbeDex;

/// <summary>
/// 시간권 고정 종류값입니다.
/// </summary>
public static class TimeBillingKinds
{
    /// <summary>
    /// Plan and owner kinds share the same strings, so a comparison cannot tell which field a value
    /// came from.
    /// </summary>
    public const string MemberPlanType = "Member";
    public const string GuestPlanType = "Guest";

    // 시간권 소유자 구분값입니다.
    public const string MemberOwnerType = "Member";
    public const string GuestOwnerType = "Guest";

    // 현금 결제 수단 값입니다.
    public const string CashPayment = "현금";
}
