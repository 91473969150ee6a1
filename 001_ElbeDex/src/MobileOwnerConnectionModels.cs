using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Immutable record of one device, with its timestamps kept as strings; Memo is optional and can be
/// left out when constructing.
/// </summary>
public sealed record MobileOwnerDeviceSnapshot(
    string DeviceId,
    string DeviceName,
    string Platform,
    string Status,
    string TokenPreview,
    string RequestedAtUtc,
    string ApprovedAtUtc,
    string LastSeenAtUtc,
    string UpdatedAtUtc,
    string Memo = "");

/// <summary>
/// The last three parameters have defaults, so constructing without them leaves auto-approval and
/// device preservation off.
/// </summary>
public sealed record MobileOwnerConnectionSettingsSnapshot(
    bool IsEnabled,
    bool AutoRejectNewDevices,
    IReadOnlyList<MobileOwnerDeviceSnapshot> Devices,
    string UpdatedAtUtc,
    bool AutoApproveNewDevices = false,
    string AutoApproveConsentAtUtc = "",
    bool PreserveDevices = false);

/// <summary>
/// AppVersion and ClaimSecret are optional trailing parameters that callers may omit.
/// </summary>
public sealed record MobileOwnerPairingRequest(
    string DeviceId,
    string DeviceName,
    string Platform,
    string AppVersion = "",
    string ClaimSecret = "");
