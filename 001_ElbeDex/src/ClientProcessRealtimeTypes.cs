/*
 * Fixes type strings that mostly come in pairs of a request and its answer: pc-check request and
 * reply, kill, remote-control prepare, pairing pin, screen frame, VNC open, and snapshot.
 * battery-collection and error have no partner. The VNC open pair, snapshot and error have the
 * same values as in KioskBoardRealtimeTypes.
 */
namespace ElbeDex;

public static class ClientProcessRealtimeTypes
{
    public const string PcCheckRequest = "pc-check-request";
    public const string PcCheckReply = "pc-check-reply";
    public const string SnapshotRequest = "snapshot-request";
    public const string BatteryCollection = "battery-collection";
    public const string Snapshot = "snapshot";
    public const string KillRequest = "kill-request";
    public const string KillResult = "kill-result";
    public const string RemoteControlPrepareRequest = "remote-control-prepare-request";
    public const string RemoteControlPrepareResult = "remote-control-prepare-result";
    public const string RemoteControlPairingPinRequest = "remote-control-pairing-pin-request";
    public const string RemoteControlPairingPinResult = "remote-control-pairing-pin-result";
    public const string ScreenFrameRequest = "screen-frame-request";
    public const string ScreenFrame = "screen-frame";
    public const string VncOpenRequest = "vnc-open-request";
    public const string VncOpenResult = "vnc-open-result";
    public const string Error = "error";
}
