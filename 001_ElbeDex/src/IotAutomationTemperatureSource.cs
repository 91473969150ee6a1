/*
 * Works out which temperature sources the climate automation reads, and builds string keys that
 * identify them. Indoor sensor IDs come from the climate settings when any non-blank ones are set.
 * Otherwise they come from the integration's device placements whose normalized kind is
 * "temperature-sensor". The outdoor key flattens the normalized weather location. The reading key
 * joins both with the indoor/outdoor need flags, so two calls give equal keys when they ask for
 * the same sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class IotAutomationTemperatureSource
{
    public static List<string> ResolveIndoorSensorIds(
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration)
    {
        // Blank or whitespace IDs are dropped, but configured IDs keep their order and any
        // duplicates.
        var configured = (climate?.IndoorSensorDeviceIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();
        if (configured.Count > 0) return configured;

        // This fallback runs only when no usable configured ID is left. Duplicates are removed
        // case-insensitively, and the first spelling is kept.
        return (integration?.DevicePlacements ?? [])
            .Where(placement => IotDeviceKinds.Normalize(placement.DeviceKind) == "temperature-sensor")
            .Select(placement => placement.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string BuildOutdoorSourceKey(IotClimateAutomationSettingsSnapshot climate)
    {
        var normalized = IotClimateAutomationDefaults.Normalize(climate);
        // Built from normalized settings. A null field joins as empty text, so it still takes its
        // slot between the pipes.
        return string.Join('|',
            normalized.WeatherLocationId,
            normalized.WeatherSido,
            normalized.WeatherSigungu,
            normalized.WeatherEupmyeon,
            normalized.WeatherLocationName,
            normalized.WeatherNx,
            normalized.WeatherNy);
    }

    /// <summary>
    /// Sensor IDs are sorted case-insensitively, so configuration order does not change the key.
    /// For example, true, false and sensors "b","A" give "True|False|A,b|" followed by the outdoor
    /// key.
    /// </summary>
    public static string BuildReadingKey(
        bool needsIndoor,
        bool needsOutdoor,
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration)
        => $"{needsIndoor}|{needsOutdoor}|{string.Join(",", ResolveIndoorSensorIds(climate, integration).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))}|{BuildOutdoorSourceKey(climate)}";
}
