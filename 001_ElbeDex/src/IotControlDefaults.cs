/*
 * Cleans stored IoT control settings so they can be persisted and compared consistently. Normalize
 * trims and caps text, drops device rules without an id, dedupes and sorts them, and rewrites
 * timestamps as UTC round-trip strings, with null input treated as the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static class IotControlDefaults
{
    public static IotControlSettingsSnapshot CreateDefaultSettings()
    {
        return new IotControlSettingsSnapshot(
            false,
            new List<IotControlDeviceRuleSnapshot>(),
            "",
            "",
            "",
            false);
    }

    public static IotControlSettingsSnapshot Normalize(IotControlSettingsSnapshot? settings)
    {
        IotControlSettingsSnapshot source = settings ?? CreateDefaultSettings();
        // Rules are deduplicated by normalized id ignoring case, and the later one wins, so "Lamp"
        // then "lamp" keeps the second. The list is then sorted by name and id and capped at 100.
        List<IotControlDeviceRuleSnapshot> devices = (source.Devices ?? new List<IotControlDeviceRuleSnapshot>())
            .Where(rule => !string.IsNullOrWhiteSpace(rule.DeviceId))
            .Select(rule => rule with
            {
                DeviceId = NormalizeText(rule.DeviceId, 128),
                DeviceName = NormalizeText(rule.DeviceName, 160),
                DeviceKind = IotDeviceKinds.Normalize(rule.DeviceKind)
            })
            .GroupBy(rule => rule.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(rule => rule.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(rule => rule.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToList();

        return source with
        {
            Devices = devices,
            UpdatedAtUtc = NormalizeTimestamp(source.UpdatedAtUtc),
            LastAppliedAtUtc = NormalizeTimestamp(source.LastAppliedAtUtc),
            LastError = NormalizeText(source.LastError, 500)
        };
    }

    public static bool ResolveTargetPower(IotControlDeviceRuleSnapshot rule, bool isControlled)
    {
        return isControlled ? rule.PowerOnWhenControlled : rule.PowerOnWhenReleased;
    }

    private static string NormalizeTimestamp(string value)
    {
        // Empty or unparseable values become empty strings. Values without an offset count as
        // local time before conversion to UTC.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    private static string NormalizeText(string? value, int maxLength)
    {
        // Runs of whitespace collapse to single spaces, so " a \t b " becomes "a b", before the
        // result is cut to maxLength.
        string text = string.Join(' ', (value ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length > maxLength ? text[..maxLength] : text;
    }
}
