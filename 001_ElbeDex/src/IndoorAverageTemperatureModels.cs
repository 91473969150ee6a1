/*
 * Immutable records describe the sensors a user can pick, each sensor's latest reading, a request
 * for averaged readings, and the result with averages, display texts, counts and a cache flag.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record IndoorAverageTemperatureSensorOption(
    string DeviceId,
    string DisplayName,
    string RoomName,
    bool IsPlaced)
{
    /// <summary>
    /// Falls back to the display name alone when the room is blank, whitespace or "-"; otherwise
    /// gives text such as "Sensor A / Kitchen".
    /// </summary>
    public string DisplayText =>
        string.IsNullOrWhiteSpace(RoomName) || RoomName == "-"
            ? DisplayName
            : $"{DisplayName} / {RoomName}";
}

public sealed record IndoorTemperatureSensorAverageInput(
    string DeviceId,
    string DisplayName,
    double? TemperatureCelsius,
    double? HumidityPercent,
    string UpdatedAtUtc);

/// <summary>
/// A request can name only the widget, since the sensor list defaults to null and the refresh flag
/// to false.
/// </summary>
public sealed record IndoorAverageTemperatureLatestRequest(
    string WidgetId,
    IReadOnlyList<string>? SensorDeviceIds = null,
    bool ForceRefresh = false);

public sealed record IndoorAverageTemperatureSnapshot(
    bool Success,
    string Message,
    double? AverageTemperatureCelsius,
    double? AverageHumidityPercent,
    string TemperatureText,
    string HumidityText,
    int SelectedSensorCount,
    int ValueSensorCount,
    IReadOnlyList<IndoorTemperatureSensorAverageInput> Sensors,
    string CheckedAtUtc,
    bool FromCache,
    string ProviderCode);
