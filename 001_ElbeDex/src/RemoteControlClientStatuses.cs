/*
 * Fixes nineteen status strings for remote control clients. They cover one ready state, missing
 * installs of three tools, readiness and pairing-pin results, virtual HID states, server and
 * configuration failures, a duplicate ID and three mismatch statuses.
 */
namespace ElbeDex;

public static class RemoteControlClientStatuses
{
    public const string Ready = "ready";
    public const string RustDeskNotInstalled = "rustdesk-not-installed";
    public const string MoonlightNotInstalled = "moonlight-not-installed";
    public const string SunshineNotInstalled = "sunshine-not-installed";
    public const string SunshineNotReady = "sunshine-not-ready";
    public const string Preparing = "preparing";
    public const string PairingPinAccepted = "pairing-pin-accepted";
    public const string PairingPinFailed = "pairing-pin-failed";
    public const string HostAddressUnavailable = "host-address-unavailable";
    /// <summary>
    /// The three virtual HID statuses share the virtual-hid- prefix, so a prefix test covers all
    /// three.
    /// </summary>
    public const string VirtualHidNotReady = "virtual-hid-not-ready";
    public const string VirtualHidRestartRequired = "virtual-hid-restart-required";
    public const string VirtualHidSecureBootBlocked = "virtual-hid-secure-boot-blocked";
    public const string ServerNotReady = "server-not-ready";
    public const string ConfigureFailed = "configure-failed";
    public const string IdUnavailable = "id-unavailable";
    public const string DuplicateRustDeskId = "duplicate-rustdesk-id";
    public const string SeatIpMismatch = "seat-ip-mismatch";
    public const string PrepareRequestMismatch = "prepare-request-mismatch";
    public const string RustDeskIdMismatch = "rustdesk-id-mismatch";
}
