/*
 * Applies role and override edits to a list of per-device air-conditioner rules and returns the
 * resulting list. Each public method takes a read-only list and never mutates it: when nothing
 * changes it returns the same list instance, otherwise it returns a new copied list with one row
 * replaced, added or removed. SetRole decides the new row from the current row, the device's row
 * in the saved list, and the requested role. SetDeviceOverrides clamps and normalizes individual
 * settings on an existing row. SeatLinkAllExcludedWithSeats feeds each edited list into the next
 * SetRole call, so later promotions see earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// Pure role/override editing for device-centric air-conditioner control, free of storage and
/// device side effects.
/// </summary>
public static class IotClimateDeviceRoleEdits
{
    /// <summary>
    /// Upper clamp for both seat bounds, and the default maximum given to a newly created row.
    /// </summary>
    private const int MaximumSeats = 9999;

    /// <summary>
    /// A missing row or a disabled row counts as excluded, whatever role it stores.
    /// </summary>
    public static string EffectiveRole(IotClimateAutomationDeviceRuleSnapshot? rule)
        => rule is { IsEnabled: true } enabled
            ? IotClimateAutomationDeviceRoles.Normalize(enabled.Role)
            : IotClimateAutomationDeviceRoles.Excluded;

    /// <summary>
    /// Selects one of the four user-facing states. Excluded turns off a device that has a saved row
    /// and otherwise removes it from the list. Any other role keeps the current row's settings,
    /// falling back to the device's last saved row.
    /// </summary>
    public static IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> SetRole(
        IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> devices,
        IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> savedDevices,
        string deviceId,
        string role)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(savedDevices);
        var id = RequiredId(deviceId);
        // Null becomes empty, which matches no role and throws below.
        var next = (role ?? string.Empty).Trim().ToLowerInvariant();
        if (next is not (IotClimateAutomationDeviceRoles.Excluded or
            IotClimateAutomationDeviceRoles.SeatLinked or
            IotClimateAutomationDeviceRoles.FixedOn or
            IotClimateAutomationDeviceRoles.FixedOff))
        {
            throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown air conditioner role.");
        }

        var index = IndexOf(devices, id);
        var current = index >= 0 ? devices[index] : null;
        // Requesting the role a device already has returns the input list unchanged. Because a
        // missing device is already excluded, any later excluded request has a row present.
        if (EffectiveRole(current) == next)
        {
            return devices;
        }

        var saved = Find(savedDevices, id);
        IotClimateAutomationDeviceRuleSnapshot result;
        if (next == IotClimateAutomationDeviceRoles.Excluded)
        {
            // With no saved row, excluding deletes the row. The early return above guarantees that
            // index is non-negative here.
            if (saved is null)
            {
                var removed = devices.ToList();
                removed.RemoveAt(index);
                return removed;
            }

            // A device that has a saved row keeps its row and is only disabled, so its settings
            // survive.
            result = current! with { IsEnabled = false };
        }
        else
        {
            // Settings come from the current row, then from the saved row. Only when neither
            // exists is a default row built: target temperature 0, empty air and fan modes, and
            // seats 0 to MaximumSeats.
            var calibration = current ?? saved;
            result = calibration is null
                ? new IotClimateAutomationDeviceRuleSnapshot(
                    id,
                    next,
                    true,
                    0,
                    string.Empty,
                    string.Empty,
                    0,
                    MaximumSeats)
                : calibration with { };
            result = result with { Role = next, IsEnabled = true };
        }

        // Only the role and enabled flag are taken from the saved row. Settings from the current
        // row stay.
        if (saved is not null && EffectiveRole(saved) == next)
        {
            // The saved row already has the requested role: take its role and enabled state.
            result = result with
            {
                Role = IotClimateAutomationDeviceRoles.Normalize(saved.Role),
                IsEnabled = saved.IsEnabled
            };
        }

        var nextDevices = devices.ToList();
        if (index >= 0)
        {
            // Record value equality: if the rebuilt row matches the current one field for field,
            // the caller gets the original list back.
            if (result.Equals(current))
            {
                return devices;
            }
            nextDevices[index] = result;
        }
        else
        {
            nextDevices.Add(result);
        }
        return nextDevices;
    }

    public static IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> SetDeviceOverrides(
        IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> devices,
        string deviceId,
        double? targetTemperature = null,
        string? airMode = null,
        string? fanMode = null,
        int? fixedMinSeats = null,
        int? fixedMaxSeats = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var id = RequiredId(deviceId);
        // Overrides only edit existing rows. An unknown device leaves the list as it is.
        var index = IndexOf(devices, id);
        if (index < 0)
        {
            return devices;
        }

        var current = devices[index];
        var result = current;
        if (targetTemperature.HasValue)
        {
            var value = targetTemperature.Value;
            if (!double.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(targetTemperature), value, "Target temperature must be a number.");
            }
            // Values at or below 0 are stored as 0; other values are clamped to 16-32 and
            // rounded to one decimal.
            var clamped = value <= 0 ? 0 : Math.Round(Math.Clamp(value, 16.0, 32.0), 1);
            if (clamped != current.TargetTemperature)
            {
                result = result with { TargetTemperature = clamped };
            }
        }

        if (airMode is not null)
        {
            // A blank air mode clears the setting. Otherwise the current mode is passed to
            // Normalize alongside the input.
            var mode = string.IsNullOrWhiteSpace(airMode)
                ? string.Empty
                : IotClimateAirModes.Normalize(airMode, current.AirMode);
            if (!string.Equals(mode, current.AirMode, StringComparison.Ordinal))
            {
                result = result with { AirMode = mode };
            }
        }

        if (fanMode is not null)
        {
            // The fan mode is passed through ShortText with a limit of 40. Comparison against the
            // stored value is ordinal.
            var fan = IotClimateRuleEdits.ShortText(fanMode, 40);
            if (!string.Equals(fan, current.FanMode, StringComparison.Ordinal))
            {
                result = result with { FanMode = fan };
            }
        }

        // Fixed-mode bounds are independent: only a supplied bound changes, the other is kept.
        var nextMin = fixedMinSeats.HasValue ? Math.Clamp(fixedMinSeats.Value, 0, MaximumSeats) : current.FixedMinOccupiedSeats;
        var nextMax = fixedMaxSeats.HasValue ? Math.Clamp(fixedMaxSeats.Value, 0, MaximumSeats) : current.FixedMaxOccupiedSeats;
        // Worked examples with a stored range of 2–5: a min of 8 given alone gives 5–5, a max of 1
        // given alone gives 2–2, and a min of 8 with a max of 3 gives 8–8.
        if (nextMin > nextMax)
        {
            // A minimum supplied alone yields to the kept maximum; otherwise the maximum is
            // raised to the minimum.
            if (fixedMinSeats.HasValue && !fixedMaxSeats.HasValue)
            {
                nextMin = nextMax;
            }
            else
            {
                nextMax = nextMin;
            }
        }

        if (nextMin != current.FixedMinOccupiedSeats)
        {
            result = result with { FixedMinOccupiedSeats = nextMin };
        }

        if (nextMax != current.FixedMaxOccupiedSeats)
        {
            result = result with { FixedMaxOccupiedSeats = nextMax };
        }

        // result is reassigned only when some field actually differs, so reference identity means
        // no edit happened.
        if (ReferenceEquals(result, current))
        {
            return devices;
        }
        var updated = devices.ToList();
        updated[index] = result;
        return updated;
    }

    /// <summary>
    /// Promotes each listed device whose current role is excluded to seat-linked without
    /// disturbing other roles.
    /// </summary>
    public static IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> SeatLinkAllExcludedWithSeats(
        IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> devices,
        IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> savedDevices,
        IEnumerable<string> deviceIdsWithSeats)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(savedDevices);
        ArgumentNullException.ThrowIfNull(deviceIdsWithSeats);
        var result = devices;
        // Duplicate IDs in the input are skipped, ignoring case, so each device is considered
        // once.
        var promoted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in deviceIdsWithSeats)
        {
            var id = CleanId(raw);
            if (id.Length == 0 || !promoted.Add(id))
            {
                continue;
            }
            var index = IndexOf(result, id);
            // Only devices that are effectively excluded are promoted. Seat-linked, fixed-on and
            // fixed-off rows are left alone.
            if (EffectiveRole(index >= 0 ? result[index] : null) != IotClimateAutomationDeviceRoles.Excluded)
            {
                continue;
            }
            // result is threaded through each call, so every promotion builds on the list produced
            // by the previous one.
            result = SetRole(result, savedDevices, id, IotClimateAutomationDeviceRoles.SeatLinked);
        }
        return result;
    }

    private static string RequiredId(string deviceId)
    {
        var id = CleanId(deviceId);
        if (id.Length == 0)
        {
            throw new ArgumentException("Device ID is required.", nameof(deviceId));
        }
        return id;
    }

    /// <summary>
    /// Trims, removes CR, LF and tab characters, then truncates to 128 characters. A null ID
    /// becomes empty.
    /// </summary>
    private static string CleanId(string? deviceId)
    {
        var value = (deviceId ?? string.Empty).Trim()
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace("\t", string.Empty, StringComparison.Ordinal);
        return value.Length <= 128 ? value : value[..128];
    }

    /// <summary>
    /// Returns the first row whose trimmed ID matches, ignoring case, or -1. Null rows are skipped.
    /// Stored IDs are only trimmed, not otherwise cleaned.
    /// </summary>
    private static int IndexOf(IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> devices, string id)
    {
        for (var index = 0; index < devices.Count; index++)
        {
            if (devices[index] != null && string.Equals((devices[index].DeviceId ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Unlike IndexOf, this returns the last matching saved row when several share an ID.
    /// </summary>
    private static IotClimateAutomationDeviceRuleSnapshot? Find(IReadOnlyList<IotClimateAutomationDeviceRuleSnapshot> devices, string id)
        => devices.LastOrDefault(device =>
            device != null &&
            string.Equals((device.DeviceId ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase));
}
