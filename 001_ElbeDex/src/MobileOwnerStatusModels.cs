/*
 * Immutable positional records that carry owner-facing status data (PC connectivity counts, a
 * kiosk status snapshot and log entries) and a kiosk heartbeat payload. Being records, they
 * compare by value, and their timestamps are held as strings.
 */
namespace ElbeDex;

public sealed record MobileOwnerPcConnectivitySummary(
    int OnlineCount,
    int OfflineCount,
    int RecentlySyncedCount,
    string CheckedAtUtc);

/// <summary>
/// ActiveViewName and Detail default to empty strings when they are omitted.
/// </summary>
public sealed record MobileOwnerKioskStatusSnapshot(
    bool IsOnline,
    string StatusText,
    string LastSeenAtUtc,
    string ActiveViewName = "",
    string Detail = "");

public sealed record MobileOwnerLogItem(
    string LogId,
    string CreatedAtUtc,
    string Kind,
    string Source,
    string PcNumber,
    string MemberName,
    string Title,
    string Detail,
    int Amount);

/// <summary>
/// Only KioskId through AppVersion are required. The other fields default to an empty string, null
/// or zero.
/// </summary>
public sealed record KioskRuntimeHeartbeatRequest(
    string KioskId,
    string DeviceName,
    string ActiveViewName,
    string AppVersion,
    string Detail = "",
    StoreRemoteUpdateDeviceStatus? RemoteUpdate = null,
    int FieldLogProtocol = 0,
    PaymentTerminalIdentity? PaymentIdentity = null,
    KioskDeviceSettingsReport? DeviceSettings = null);
