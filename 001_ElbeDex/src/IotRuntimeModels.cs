/*
 * Records describe control results, per device and overall, and a snapshot of integration
 * settings.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record IotControlDeviceApplyResult(
    string DeviceId,
    string DeviceName,
    bool TargetPowerOn,
    bool Success,
    string Message);

/// <summary>
/// Gathers the per-device results with the settings snapshot and an overall flag and message.
/// </summary>
public sealed record IotControlApplyResult(
    bool Success,
    IotControlSettingsSnapshot Settings,
    List<IotControlDeviceApplyResult> Devices,
    string Message);

/// <summary>
/// All parameters have defaults, so a bare construction gives disabled SmartThings, empty strings,
/// null lists and null sub-snapshots, and an IrSeatMappingAware that is null rather than false.
/// </summary>
public sealed record IotIntegrationSettingsSnapshot(
    bool SmartThingsEnabled = false,
    SmartThingsOAuthAppSnapshot? SmartThingsApp = null,
    SmartThingsOAuthTokenSnapshot? SmartThingsToken = null,
    string PendingOAuthState = "",
    string SelectedLocationId = "",
    string SelectedLocationName = "",
    List<SmartThingsDeviceSnapshot>? LastDiscoveredDevices = null,
    List<IotDevicePlacementSnapshot>? DevicePlacements = null,
    List<IotDeviceScheduleSnapshot>? DeviceSchedules = null,
    string LastSynchronizedAtUtc = "",
    string LastError = "",
    IotClimateAutomationSettingsSnapshot? ClimateAutomation = null,
    IotControlSettingsSnapshot? ControlSettings = null,
    List<IrRemoteTemperatureRuleSnapshot>? IrTemperatureRules = null,
    bool? IrSeatMappingAware = null);
