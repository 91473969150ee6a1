/*
 * Defines the string vocabularies for climate automation modes, device roles and air modes, and
 * the records that hold device, outdoor and indoor rules. Each Normalize maps free text onto one
 * known constant or a fallback. Each ToDisplayName normalizes first, so it only ever picks from
 * its fixed Korean labels.
 */
using System;

namespace ElbeDex;

public static class IotClimateAutomationModes
{
    public const string OutdoorTemperature = "outdoor-temperature";
    public const string IndoorTemperature = "indoor-temperature";

    /// <summary>
    /// Only the indoor value is recognized, case-insensitively after trimming. Null, empty and
    /// anything else become outdoor; for example, " Indoor-Temperature " gives indoor.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.Equals(normalized, IndoorTemperature, StringComparison.OrdinalIgnoreCase)
            ? IndoorTemperature
            : OutdoorTemperature;
    }

    public static string ToDisplayName(string? value)
        => Normalize(value) == IndoorTemperature ? "내부온도 연동" : "외부온도 연동";
}

public static class IotClimateAutomationDeviceRoles
{
    public const string Excluded = "excluded";
    public const string SeatLinked = "seat-linked";
    public const string FixedOn = "fixed-on";
    public const string FixedOff = "fixed-off";

    /// <summary>
    /// Input is trimmed and lowercased before matching, so "Fixed-ON" gives fixed-on. Any
    /// unrecognized role, including null, falls to excluded.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            SeatLinked => SeatLinked,
            FixedOn => FixedOn,
            FixedOff => FixedOff,
            _ => Excluded,
        };
    }

    public static string ToDisplayName(string? value)
        => Normalize(value) switch
        {
            SeatLinked => "좌석 연동",
            FixedOn => "고정 켜짐",
            FixedOff => "고정 꺼짐",
            _ => "자동화 제외",
        };
}

public static class IotClimateAirModes
{
    public const string Auto = "auto";
    public const string Cool = "cool";
    public const string Heat = "heat";
    public const string FanOnly = "fanOnly";
    public const string Dry = "dry";

    /// <summary>
    /// Input is lowercased, so FanOnly's camel-case constant is reached only through the "wind",
    /// "fanonly" or "fan" arms. For example, "Heating" gives "heat". An unrecognized value returns
    /// the fallback as passed, without normalizing it.
    /// </summary>
    public static string Normalize(string? value, string fallback = Auto)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Cool or "cooling" => Cool,
            Heat or "heating" => Heat,
            "wind" or "fanonly" or "fan" => FanOnly,
            Dry or "dehumidify" => Dry,
            Auto or "automatic" => Auto,
            _ => fallback,
        };
    }

    /// <summary>
    /// Uses the default Auto fallback, so unknown text is labeled 자동.
    /// </summary>
    public static string ToDisplayName(string? value)
        => Normalize(value) switch
        {
            Cool => "냉방",
            Heat => "난방",
            FanOnly => "송풍",
            Dry => "제습",
            _ => "자동",
        };
}

/// <summary>
/// By default a rule is excluded yet enabled, has empty air and fan modes, and spans 0 to 9999
/// occupied seats.
/// </summary>
public sealed record IotClimateAutomationDeviceRuleSnapshot(
    string DeviceId,
    string Role = IotClimateAutomationDeviceRoles.Excluded,
    bool IsEnabled = true,
    double TargetTemperature = 0,
    string AirMode = "",
    string FanMode = "",
    int FixedMinOccupiedSeats = 0,
    int FixedMaxOccupiedSeats = 9999);

/// <summary>
/// Defaults cover -50 to 60 degrees and 0 to 9999 seats, targeting 24 degrees in cool mode with an
/// auto fan.
/// </summary>
public sealed record IotClimateOutdoorRuleSnapshot(
    string RuleId,
    double MinTemperature = -50,
    double MaxTemperature = 60,
    int MinOccupiedSeats = 0,
    int MaxOccupiedSeats = 9999,
    int SeatLinkedUnitCount = 0,
    double TargetTemperature = 24,
    string AirMode = IotClimateAirModes.Cool,
    string FanMode = IotClimateAirModes.Auto);

/// <summary>
/// Defaults span 0 to 9999 seats with a unit count from 0 to 1, targeting 24 degrees.
/// </summary>
public sealed record IotClimateIndoorRuleSnapshot(
    string RuleId,
    int MinOccupiedSeats = 0,
    int MaxOccupiedSeats = 9999,
    int MinimumUnitCount = 0,
    int MaximumUnitCount = 1,
    double TargetTemperature = 24);
