/*
 * Fixes kiosk board type strings, seventeen guest refund status strings, three waiting-ticket
 * delete reasons and the memory guard action enum, whose None is 0 and the default.
 */
namespace ElbeDex;

public static class KioskBoardRealtimeTypes
{
    public const string Snapshot = "snapshot";
    public const string BoardChanged = "board-changed";
    /// <summary>
    /// vnc-open-request, vnc-open-result, snapshot and error carry the same values as in
    /// ClientProcessRealtimeTypes.
    /// </summary>
    public const string VncOpenRequest = "vnc-open-request";
    public const string VncOpenResult = "vnc-open-result";
    public const string DoorBroadcastPlay = "door-broadcast-play";
    public const string Error = "error";
}

public static class KioskGuestRefundStatuses
{
    public const string Refundable = "refundable";
    public const string NotFound = "not-found";
    /// <summary>
    /// wrong-password matches ClientActionErrorCodes.WrongPassword.
    /// </summary>
    public const string WrongPassword = "wrong-password";
    public const string Locked = "locked";
    public const string Used = "used";
    public const string InUse = "in-use";
    public const string Canceled = "canceled";
    public const string Expired = "expired";
    public const string Multiple = "multiple";
    public const string InProgress = "in-progress";
    public const string Invalid = "invalid";
    public const string Unsupported = "unsupported";
    public const string Throttled = "throttled";
    public const string TooOld = "too-old";
    public const string PasswordChangeRequired = "password-change-required";
    public const string NoPayments = "no-payments";
    public const string MemberBlocked = "member-blocked";
}

public static class KioskGuestWaitingTicketDeleteReasons
{
    /// <summary>
    /// canceled also appears as KioskGuestRefundStatuses.Canceled, so the value alone does not say
    /// which set it came from.
    /// </summary>
    public const string Claimed = "claimed";
    public const string Canceled = "canceled";
    public const string Inherited = "inherited";
}

public enum KioskMemoryGuardAction
{
    None,
    WaitForIdle,
    Restart
}
