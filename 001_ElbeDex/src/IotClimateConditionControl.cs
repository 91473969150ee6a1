/*
 * Defines the records for per-device condition control and learned profiles, and the helpers that
 * interpret temperature sources and command temperature offsets. Offsets are clamped to ±5 and
 * rounded to 0.1 by Normalize. ForComparison treats zero offsets as absent. Resolve applies the
 * offset for the current air mode to a base temperature and keeps the result within 16–32.
 */
using System;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// PCカフェ専用: 温度・着席数を条件に、IoT機器をリレーONできる追加制御です。
/// </summary>
public sealed record IotClimateConditionControlDeviceSnapshot(
    string DeviceId,
    string DeviceName = "",
    string DeviceKind = "unknown",
    bool IsEnabled = false,
    bool PowerOnWhenConditionNotMatched = false,
    bool PowerOnWhenConditionMatched = true,
    bool UseIndependentCondition = false,
    string TemperatureSource = "automation",
    double? MinTemperature = null,
    double? MaxTemperature = null,
    int MinOccupiedSeats = 0,
    int MaxOccupiedSeats = 9999
);

/// <summary>
/// 条件制御で使う温度の参照元。
/// automation は親パネルの自動制御センサー設定を使い、
/// indoor / outdoor / none は個別IoT機器で明示選択した参照名です。
/// </summary>
public static class IotClimateConditionTemperatureSources
{
    public const string Automation = "automation";
    public const string Indoor = "indoor";
    public const string Outdoor = "outdoor";
    public const string None = "none";

    public static string Normalize(string? value)
    {
        // Case and surrounding spaces are ignored, so " Indoor " gives indoor; null, blank or
        // unknown text falls back to Automation.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Indoor => Indoor,
            Outdoor => Outdoor,
            None => None,
            _ => Automation
        };
    }

    public static string Resolve(string? value, string? automationMode)
    {
        var normalized = Normalize(value);
        // An explicit choice, including none, passes through unchanged; only automation is
        // redirected to the parent's sensor mode.
        if (normalized != Automation) return normalized;
        // Only the "indoor-temperature" automation mode selects Indoor; every other mode,
        // including an unrecognised one, selects Outdoor.
        return IotClimateAutomationModes.Normalize(automationMode) == "indoor-temperature"
            ? Indoor
            : Outdoor;
    }
}

public sealed record IotClimateLearningProfileSnapshot(
    string ProfileKey,
    int Month,
    string AirMode,
    int MinOccupiedSeats,
    int MaxOccupiedSeats,
    double LearnedUnitCount,
    int SampleCount,
    string UpdatedAtUtc = ""
);

public sealed record IotClimateCommandTemperaturesSnapshot(
    double? CoolingOffset = null,
    double? HeatingOffset = null
);

public static class IotClimateCommandTemperatures
{
    public static bool IsValid(IotClimateCommandTemperaturesSnapshot? value)
    {
        // A null snapshot is valid because both offsets then read as null.
        return ValidOffset(value?.CoolingOffset) && ValidOffset(value?.HeatingOffset);
    }

    public static IotClimateCommandTemperaturesSnapshot? Normalize(
        IotClimateCommandTemperaturesSnapshot? value)
    {
        // Out-of-range values are not rejected: 7.26 becomes 5, and NaN becomes null.
        return value is null
            ? null
            : value with
            {
                CoolingOffset = NormalizeOffset(value.CoolingOffset),
                HeatingOffset = NormalizeOffset(value.HeatingOffset),
            };
    }

    public static IotClimateCommandTemperaturesSnapshot? ForComparison(
        IotClimateCommandTemperaturesSnapshot? value)
    {
        var normalized = Normalize(value);
        if (normalized is null)
        {
            return null;
        }

        // Zero offsets change nothing in Resolve, so they are folded to null; {0, null} therefore
        // compares equal to null.
        var next = normalized with
        {
            CoolingOffset = normalized.CoolingOffset == 0
                ? null
                : normalized.CoolingOffset,
            HeatingOffset = normalized.HeatingOffset == 0
                ? null
                : normalized.HeatingOffset,
        };
        return next.CoolingOffset is null && next.HeatingOffset is null ? null : next;
    }

    public static double Resolve(
        IotClimateAutomationSettingsSnapshot settings,
        string? airMode,
        double fallback)
    {
        var mode = IotClimateAirModes.Normalize(airMode, "auto");
        // Modes other than cool and heat get no offset, so auto returns the fallback unchanged.
        var offset = mode switch
        {
            "cool" => settings.CommandTemperatures?.CoolingOffset,
            "heat" => settings.CommandTemperatures?.HeatingOffset,
            _ => null,
        };
        // With fallback 26 and cooling offset -2, the result is 24. With fallback 31 and +3, the
        // result is clamped to 32. A missing or zero offset returns the fallback without clamping.
        return offset is not null && offset.Value != 0
            ? Math.Round(Math.Clamp(fallback + offset.Value, 16, 32), 1)
            : fallback;
    }

    private static double? NormalizeOffset(double? value)
    {
        if (value is null || !double.IsFinite(value.Value))
        {
            return null;
        }

        return Math.Round(Math.Clamp(value.Value, -5, 5), 1);
    }

    private static bool ValidOffset(double? value)
    {
        // && binds tighter than ||, so a value passes if it is null, or if it is finite and within
        // -5 to 5.
        return value is null || double.IsFinite(value.Value) && value is >= -5 and <= 5;
    }
}
