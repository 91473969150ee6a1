/*
 * Fixes failure codes for preparing product time payments, eight product order kinds, order type
 * strings and seat live remaining reasons.
 */
namespace ElbeDex;

public static class ProductTimePaymentPrepareFailureCodes
{
    public const string OwnerInvalid = "owner-invalid";
    public const string OwnerMismatch = "owner-mismatch";
    public const string AmountInvalid = "amount-invalid";
    public const string Insufficient = "insufficient";
    public const string MinimumRemaining = "minimum-remaining";
    /// <summary>
    /// Differs from minimum-remaining only by the live- prefix, so the two are separate codes.
    /// </summary>
    public const string LiveMinimumRemaining = "live-minimum-remaining";
    public const string SeatNotFound = "seat-not-found";
}

public static class ProductOrderKinds
{
    /// <summary>
    /// team-room is also the prefix of the team-room actions in ClientActionNames.
    /// </summary>
    public const string TeamRoom = "team-room";
    public const string Product = "product";
    public const string TimeCharge = "time-charge";
    public const string ParkingRegistration = "parking-registration";
    public const string EquipmentRental = "equipment-rental";
    public const string StaffMeal = "staff-meal";
    public const string PaidPrinter = "paid-printer";
    public const string ParkingFee = "parking-fee";
}

public static class ProductOrderRealtimeTypes
{
    /// <summary>
    /// snapshot and error repeat values from the other realtime type classes; only order-changed is
    /// particular to this class.
    /// </summary>
    public const string Snapshot = "snapshot";
    public const string OrderChanged = "order-changed";
    public const string Error = "error";
}

public static class SeatLiveRemainingReasons
{
    public const string Ok = "ok";
    public const string NoOwner = "no-owner";
    public const string NoCouponHistory = "no-coupon-history";
    public const string GeneralLine = "general-line";
}
