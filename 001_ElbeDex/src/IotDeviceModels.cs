/*
 * Maps free-form device kind strings onto a fixed set of lowercase identifiers, and derives from
 * them whether a kind supports seat mapping and which display label it gets. Both helper methods
 * call Normalize first, so aliases and casing give the same answer everywhere. Immutable records
 * hold SmartThings OAuth app, token, location and device data, with timestamps kept as strings.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public static class IotDeviceKinds
{
    public const string AirConditionerRemote = "air-conditioner-remote";
    public const string TemperatureSensor = "temperature-sensor";
    public const string DoorSensor = "door-sensor";
    public const string Relay = "relay";
    public const string IrRemote = "ir-remote";
    public const string Unknown = "unknown";

    public static string Normalize(string? kind)
    {
        // Null becomes empty before trimming, so null, "" and "  " all return Unknown.
        var value = (kind ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unknown;
        }

        // Matching ignores case through invariant lowercasing: " AirCon " trims to "AirCon",
        // lowers to "aircon" and maps to AirConditionerRemote. Any value not listed, a typo
        // included, falls to Unknown.
        return value.ToLowerInvariant() switch
        {
            "air-conditioner-remote" or "air-conditioner" or "aircon" or "airconditionerremote" => AirConditionerRemote,
            "temperature-sensor" or "temperature" or "temperaturesensor" => TemperatureSensor,
            "door-sensor" or "contact-sensor" or "contact" or "doorsensor" => DoorSensor,
            "relay" or "switch" or "power-switch" or "outlet" => Relay,
            "ir-remote" or "ir" or "irremote" or "learned-ir-remote" => IrRemote,
            _ => Unknown,
        };
    }

    public static bool SupportsSeatMapping(string? kind)
    {
        var normalized = Normalize(kind);
        // Only the two remote kinds qualify, and aliases such as "ir" or "aircon" count as well
        // because they are normalized first.
        return normalized == AirConditionerRemote ||
               normalized == IrRemote;
    }

    public static string ToDisplayName(string? kind)
    {
        // Unrecognized input and an explicit "unknown" both end up with the generic label.
        return Normalize(kind) switch
        {
            AirConditionerRemote => "에어컨리모콘",
            TemperatureSensor => "온도센서",
            DoorSensor => "도어센서",
            Relay => "릴레이",
            IrRemote => "IR리모콘",
            _ => "기타",
        };
    }
}

public sealed record SmartThingsOAuthAppSnapshot(
    string AppId = "",
    string ClientId = "",
    string ClientSecret = "",
    string RedirectUri = "",
    string Scope = "");

/// <summary>
/// TokenType defaults to "bearer" and every other field defaults to an empty string.
/// </summary>
public sealed record SmartThingsOAuthTokenSnapshot(
    string AccessToken = "",
    string RefreshToken = "",
    string TokenType = "bearer",
    string Scope = "",
    string InstalledAppId = "",
    string ExpiresAtUtc = "",
    string UpdatedAtUtc = "");

public sealed record SmartThingsLocationSnapshot(
    string LocationId,
    string Name,
    string CountryCode = "",
    string RegionRadius = "");

/// <summary>
/// Capabilities is a mutable List, so record equality compares the list reference, not its
/// contents.
/// </summary>
public sealed record SmartThingsDeviceSnapshot(
    string DeviceId,
    string Name,
    string Label,
    string ManufacturerName,
    string DeviceType,
    string Category,
    string LocationId,
    string RoomId,
    string RoomName,
    List<string> Capabilities,
    string Kind,
    string HealthState = "",
    string StatusSummary = "");
