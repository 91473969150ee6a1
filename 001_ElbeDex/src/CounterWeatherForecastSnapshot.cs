/*
 * Holds one weather forecast result: a success flag and message, the location's grid and
 * coordinates, current conditions, a list of days, and timestamps as text.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Current readings are nullable so a missing value stays null; FromCache and IsStale default to
/// false, so they can be left out when building a fresh result.
/// </summary>
public sealed record CounterWeatherForecastSnapshot(
    bool Success,
    string Message,
    string LocationName,
    int Nx,
    int Ny,
    double Latitude,
    double Longitude,
    double? CurrentTemperatureCelsius,
    string CurrentTemperatureText,
    double? CurrentApparentTemperatureCelsius,
    int? CurrentRelativeHumidityPercent,
    double? CurrentWindSpeedKilometersPerHour,
    int? CurrentWeatherCode,
    string CurrentConditionCode,
    string CurrentConditionText,
    string CurrentIconText,
    bool? IsDay,
    IReadOnlyList<CounterWeatherForecastDaySnapshot> Days,
    string CurrentObservedAtLocal,
    string FetchedAtUtc,
    string CachedAtUtc,
    bool FromCache = false,
    bool IsStale = false);
