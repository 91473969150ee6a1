namespace ElbeDex;

/// <summary>Plan and coupon owner types as stored in time coupons and rate plans.</summary>
public static class TimePlanTypes
{
    public const string Member = "Member";
    public const string Guest = "Guest";
}
