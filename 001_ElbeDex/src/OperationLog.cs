/*
 * Fixes seventeen operation log kind strings and three source strings; counter and client equal
 * the PcMessageSenderKinds values.
 */
namespace ElbeDex;

public static class OperationLogKinds
{
    public const string ProductOrder = "product-order";
    public const string ProductPayment = "product-payment";
    public const string ProductCancel = "product-cancel";
    public const string VanPayment = "van-payment";
    public const string CouponPurchase = "coupon-purchase";
    public const string TimeChargeRequest = "time-charge-request";
    public const string TimeChargeApproval = "time-charge-approval";
    public const string TimeChargeCancel = "time-charge-cancel";
    public const string Mileage = "mileage";
    public const string ProductMileage = "product-mileage";
    public const string MarketingReward = "marketing-reward";
    public const string PaidGameCharge = "paid-game-charge";
    public const string Message = "message";
    public const string SeatSession = "seat-session";
    public const string GuestPassInheritance = "guest-pass-inheritance";
    public const string Member = "member";
    /// <summary>
    /// A member named System shadows the System namespace inside OperationLogKinds, so code added
    /// to this class needs global::System to reach the namespace.
    /// </summary>
    public const string System = "system";
}

public static class OperationLogSources
{
    public const string Counter = "counter";
    public const string Client = "client";
    /// <summary>
    /// server is the one source with no counterpart in PcMessageSenderKinds.
    /// </summary>
    public const string Server = "server";
}
