/*
 * Fixes the shared vocabulary for client actions: four error code strings, the three values of
 * ClientActionRealtimeTypes, two small enums and the 43 action strings of ClientActionNames. Every
 * member is a constant or an enum value, and nothing here runs. Changing a string value changes
 * what every user of that constant sends or compares. Renaming a member leaves its value as it
 * was.
 */
namespace ElbeDex;

public static class ClientActionErrorCodes
{
    public const string MemberNotFound = "member-not-found";
    /// <summary>
    /// The value wrong-password is also the value of KioskGuestRefundStatuses.WrongPassword, so a
    /// bare string cannot tell the two sets apart.
    /// </summary>
    public const string WrongPassword = "wrong-password";
    public const string DuplicateLogin = "duplicate-login";
    public const string LoginBlocked = "login-blocked";
}

public static class ClientActionRealtimeTypes
{
    public const string Request = "request";
    public const string Response = "response";
    /// <summary>
    /// The string error recurs as the Error value of several other realtime type classes in this
    /// namespace.
    /// </summary>
    public const string Error = "error";
}

public enum ClientEntryRestrictionSwitch
{
    AutoShutdown,
    Announcement
}

public enum ClientSessionProbeState
{
    /// <summary>
    /// Valid is the first member, with value 0, so an unassigned ClientSessionProbeState field
    /// reads as Valid.
    /// </summary>
    Valid,
    Rejected,
    Transient,
    Unhealthy
}

public static class ClientActionNames
{
    /// <summary>
    /// Most values are a subject, a colon and an action, and some have a third segment, as in
    /// member:password:change. Values do not always mirror member names: CheckMemberIdAvailability
    /// is member-id:available, and LoadSeatLayouts and LoadSeatLayout map to seats:list and
    /// seat:get.
    /// </summary>
    public const string LoadSeatLayouts = "seats:list";
    public const string LoadSeatLayout = "seat:get";
    public const string SaveSeatLayout = "seat:save";
    public const string CheckSeatMoveSource = "seat-move-source:check";
    public const string LoadMembers = "members:list";
    public const string AuthenticateMember = "member:authenticate";
    public const string CreateSeatLogin = "seat-login:create";
    public const string ConsumeSeatLogin = "seat-login:consume";
    public const string CancelSeatLogin = "seat-login:cancel";
    public const string CreateMemberAppLink = "member-app-link:create";
    public const string GetMemberAppLinkStatus = "member-app-link:status";
    public const string ConfirmMemberAppLink = "member-app-link:confirm";
    public const string CancelMemberAppLink = "member-app-link:cancel";
    public const string ChangeMemberPassword = "member:password:change";
    public const string RequestMemberWithdrawal = "member:withdraw";
    public const string CheckMemberIdAvailability = "member-id:available";
    public const string RegisterMember = "member:register";
    public const string UpdateMemberVehicleNumber = "member:vehicle-number:update";
    public const string UpdateMemberIdentityVerification = "member:identity-verification:update";
    public const string GetTimeBillingPolicy = "time-billing-policy:get";
    public const string GetPaidGameSettings = "paid-game-settings:get";
    public const string GetCouponBalance = "coupon:balance";
    public const string GetCouponUsedValue = "coupon:used-value";
    public const string HasUsableCouponAfterSeatMarker = "coupon:usable-after-seat-marker";
    public const string TryResumeCanceledSettlement = "settlement-cancel-resume:try";
    public const string GetUsageEndPreview = "usage-end-preview:get";
    public const string ConsumeCouponMinutes = "coupon:consume";
    public const string ConsumeCouponValueAmount = "coupon:consume-value";
    public const string ConsumeCouponFinalSettlement = "coupon:consume-final-settlement";
    public const string FinalizeGuestCoupons = "coupon:finalize-guest";
    public const string IssueGuestNumber = "guest-number:issue";
    public const string PurchaseMemberSeatTime = "member-seat-time:purchase";
    public const string PurchaseGuestSeatTime = "guest-seat-time:purchase";
    public const string AppendOperationLog = "log:add";
    public const string ValidateClientAdminPassword = "client-admin:validate";
    public const string GetRfGuestSeatControl = "rf-guest-seat-control:get";
    public const string TransmitRfGuestSeatControl = "rf-guest-seat-control:transmit";
    public const string GetTeamRoomState = "team-room:get";
    public const string CheckTeamRoomLogin = "team-room:check-login";
    public const string LeaveTeamRoomCompanion = "team-room:leave-companion";
    public const string EnqueueTeamRoom = "team-room:enqueue";
    public const string CancelTeamRoom = "team-room:cancel";
    public const string DeferTeamRoom = "team-room:defer";
}
