/*
 * Maps stored reservation-time mode text onto two modes: trimmed "custom" in any letter case gives
 * Custom, and anything else, null included, gives Youth. The Stored variants keep null as null and
 * otherwise normalize.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public static class RestrictedHoursReservationTimeModes
{
    public const string Youth = "youth";
    public const string Custom = "custom";
    public const string DefaultCustomStartTime = "22:00";
    public const string DefaultCustomEndTime = "09:00";

    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), Custom, StringComparison.OrdinalIgnoreCase)
            ? Custom
            : Youth;

    public static string? NormalizeStored(string? value)
        => value is null ? null : Normalize(value);

    public static string? NormalizeStoredTime(string? value, string fallback)
        => value is null
            ? null
            : ClientAccessRestrictionSettings.NormalizeTime(value, fallback);
}
