/*
 * Declares two immutable records: a snapshot of one device that combines identity, location,
 * status texts and climate settings, and a request that pairs an action with optional power,
 * temperature and mode values.
 */
namespace ElbeDex;

/// <summary>
/// When omitted, the position and size default to a 74 by 54 box at 0,0, and the target temperature
/// defaults to null.
/// </summary>
public sealed record MobileOwnerIotDeviceSnapshot(
    string PlacementId,
    string DeviceId,
    string DeviceName,
    string DeviceLabel,
    string DisplayName,
    string DeviceKind,
    string KindDisplayName,
    string RoomName,
    string SeatNumber,
    string SpaceName,
    bool IsOnline,
    bool IsControllable,
    bool IsPowerOn,
    string PowerState,
    string PrimaryText,
    string StatusText,
    string TemperatureText,
    string HumidityText,
    string DoorStateText,
    string UpdatedAtUtc,
    double Left = 0,
    double Top = 0,
    double Width = 74,
    double Height = 54,
    string AirMode = "",
    string FanMode = "",
    bool IsRunning = false,
    string OperatingState = "",
    double? TargetTemperatureCelsius = null);

/// <summary>
/// Only Action is required; the other members default to empty strings or 0.
/// </summary>
public sealed record MobileOwnerIotDeviceControlRequest(
    string Action,
    string PowerState = "",
    double TargetTemperature = 0,
    string AirMode = "",
    string FanMode = "");
