/*
 * Checks climate rule sets for seat and temperature coverage, and picks the rule that applies to
 * given conditions. Indoor rules are treated as closed seat intervals clamped to 0..MaximumSeats:
 * gaps come from one sweep over the sorted intervals, and overlaps from comparing every pair.
 * Outdoor rules become rectangles of temperature tenths by seats; overlaps are pairwise
 * intersections, and gap detection sweeps the temperature bands between distinct rectangle edges.
 * Null rule entries are skipped throughout, but reported indexes still refer to positions in the
 * caller's list. Separate helpers compute a starting unit count and list the enabled seat-linked
 * devices that are known air-conditioner remotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class IotClimateRuleCoverage
{
    /// <summary>
    /// Inclusive upper seat bound; every seat range is clamped into 0..MaximumSeats before coverage
    /// checks.
    /// </summary>
    private const int MaximumSeats = 9999;

    /// <summary>
    /// The cursor holds the lowest seat not yet covered. Rules are sorted by minimum, so any rule
    /// starting above the cursor leaves a gap before it. Example: [0,10], [5,20], [30,40] gives
    /// gaps [21,29] and [41,9999].
    /// </summary>
    public static IReadOnlyList<HvacSeatRange> IndoorGaps(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var gaps = new List<HvacSeatRange>();
        var cursor = 0;
        foreach (var (minimum, maximum) in rules.Where(rule => rule is not null)
                     .OrderBy(rule => rule.MinOccupiedSeats)
                     .ThenBy(rule => rule.MaxOccupiedSeats)
                     .Select(SeatRange))
        {
            if (minimum > cursor)
                gaps.Add(new HvacSeatRange(cursor, minimum - 1));
            // Math.Max stops a rule nested inside earlier coverage from moving the cursor
            // backwards. Once the cursor passes MaximumSeats the range is fully covered, so the
            // method returns early and adds no trailing gap.
            cursor = Math.Max(cursor, maximum + 1);
            if (cursor > MaximumSeats)
                return gaps;
        }

        if (cursor <= MaximumSeats)
            gaps.Add(new HvacSeatRange(cursor, MaximumSeats));
        return gaps;
    }

    /// <summary>
    /// Bounds are inclusive, so [0,10] and [10,20] overlap on seat 10. Each pair is reported once
    /// as (lower index, higher index).
    /// </summary>
    public static IReadOnlyList<HvacRulePair> IndoorOverlaps(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var overlaps = new List<HvacRulePair>();
        for (var first = 0; first < rules.Count; first++)
        {
            if (rules[first] is null)
                continue;
            var (firstMinimum, firstMaximum) = SeatRange(rules[first]);
            for (var second = first + 1; second < rules.Count; second++)
            {
                if (rules[second] is null)
                    continue;
                var (secondMinimum, secondMaximum) = SeatRange(rules[second]);
                if (firstMinimum <= secondMaximum && secondMinimum <= firstMaximum)
                    overlaps.Add(new HvacRulePair(first, second));
            }
        }

        return overlaps;
    }

    /// <summary>
    /// OutdoorRects drops null entries, so the stored Index, not the loop position, maps each pair
    /// back to the caller's list.
    /// </summary>
    public static IReadOnlyList<HvacRulePair> OutdoorOverlaps(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var rectangles = OutdoorRects(rules);
        var overlaps = new List<HvacRulePair>();
        for (var first = 0; first < rectangles.Count; first++)
            for (var second = first + 1; second < rectangles.Count; second++)
                if (rectangles[first].Intersects(rectangles[second]))
                    overlaps.Add(new HvacRulePair(rectangles[first].Index, rectangles[second].Index));
        return overlaps;
    }

    /// <summary>
    /// Each rectangle adds its first tenth and one past its last tenth as planes. Between two
    /// consecutive planes the set of covering rectangles stays the same, so checking each band's
    /// start value is enough. The domain bounds are appended so the bands below the lowest rule and
    /// above the highest are also checked. An empty list leaves one band with nothing covering it
    /// and returns true.
    /// </summary>
    public static bool HasOutdoorGap(IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var rectangles = OutdoorRects(rules);
        var temperaturePlanes = rectangles
            .SelectMany(rect => new[] { rect.MinTenths, rect.MaxTenths + 1 })
            .Append(IotClimateRuleShape.MinimumTenths)
            .Append(IotClimateRuleShape.MaximumTenths + 1)
            .Distinct()
            .OrderBy(edge => edge)
            .ToList();
        for (var plane = 0; plane < temperaturePlanes.Count - 1; plane++)
        {
            var start = temperaturePlanes[plane];
            var cursor = 0L;
            foreach (var rect in rectangles.Where(rect =>
                         rect.MinTenths <= start && start <= rect.MaxTenths)
                         .OrderBy(rect => rect.MinSeats))
            {
                // A rectangle starting above the cursor leaves seats cursor..MinSeats-1 uncovered
                // at this temperature.
                if (rect.MinSeats > cursor)
                    return true;
                cursor = Math.Max(cursor, (long)rect.MaxSeats + 1);
                if (cursor > MaximumSeats)
                    break;
            }
            // The band's covering rectangles ended before MaximumSeats, so the top seats are
            // uncovered.
            if (cursor <= MaximumSeats)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Bounds are checked with the raw, unclamped seat values. Only a strictly smaller width
    /// replaces the current choice, so the earliest of equally narrow matches wins. Example: for 5
    /// seats with rules [0,10] and [3,6], index 1 is chosen.
    /// </summary>
    public static int? SelectIndoor(IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int seats)
    {
        ArgumentNullException.ThrowIfNull(rules);
        int? selected = null;
        var selectedWidth = int.MaxValue;
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            if (rule is null || seats < rule.MinOccupiedSeats || seats > rule.MaxOccupiedSeats)
                continue;
            var width = rule.MaxOccupiedSeats - rule.MinOccupiedSeats;
            if (!selected.HasValue || width < selectedWidth)
            {
                selected = index;
                selectedWidth = width;
            }
        }
        return selected;
    }

    public static int? SelectOutdoorFirst(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules,
        double temperature,
        int seats)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (!double.IsFinite(temperature))
            return null;
        // Rule bounds are compared at one decimal place; Math.Round uses round-half-to-even by
        // default.
        var roundedTemp = Math.Round(temperature, 1);
        int? selected = null;
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            if (rule is null || roundedTemp < rule.MinTemperature || roundedTemp > rule.MaxTemperature
                || seats < rule.MinOccupiedSeats || seats > rule.MaxOccupiedSeats)
                continue;
            // Indexes only increase, so EnginePrefersOutdoor's index tie-break keeps the earlier
            // rule.
            if (!selected.HasValue || EnginePrefersOutdoor(rules, index, selected.Value))
                selected = index;
        }
        return selected;
    }

    /// <summary>
    /// Each whole deadband step (at least 0.3) of deviation beyond the first adds half a unit to
    /// the base count. Example: 27.0 against 24 with deadband 1 gives 3 steps, so base 2 becomes 3,
    /// then the result is clamped to the rule's unit limits.
    /// </summary>
    public static int IndoorUnitsOnStart(
        IotClimateIndoorRuleSnapshot rule,
        double temperature,
        double target,
        double deadband,
        double? learnedUnitCount)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (!double.IsFinite(temperature) || !double.IsFinite(target) || !double.IsFinite(deadband))
            throw new ArgumentOutOfRangeException(nameof(temperature), "온도·목표·여유는 숫자여야 합니다.");
        var deviation = Math.Abs(Math.Round(temperature, 1) - target);
        // Math.Max with 1 makes a zero deviation count as one step, which adds nothing to the
        // base.
        var deviationUnits = Math.Max(1d, Math.Ceiling(deviation / Math.Max(0.3d, deadband)));
        var baseUnits = learnedUnitCount ?? rule.MinimumUnitCount;
        var adjusted = Math.Max((double)Math.Max(1, rule.MinimumUnitCount),
            baseUnits + Math.Max(0d, deviationUnits - 1d) * 0.5d);
        return Math.Clamp((int)Math.Round(adjusted, MidpointRounding.AwayFromZero),
            rule.MinimumUnitCount, Math.Max(rule.MinimumUnitCount, rule.MaximumUnitCount));
    }

    public static int AutoAssignedUnitCount(
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration)
        => AutoAssignedDeviceIds(climate, integration).Count;

    /// <summary>
    /// A device qualifies when it is enabled, its role normalizes to "seat-linked", and its trimmed
    /// id is in the air-conditioner set. The ids returned are untrimmed. A null device list yields
    /// an empty result.
    /// </summary>
    public static IReadOnlyList<string> AutoAssignedDeviceIds(
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration)
    {
        ArgumentNullException.ThrowIfNull(climate);
        var airConditioners = AirConditionerIds(integration);
        return IotClimateAutomationDefaults.Normalize(climate).Devices?
            .Where(device => device.IsEnabled
                && IotClimateAutomationDeviceRoles.Normalize(device.Role) == "seat-linked"
                && airConditioners.Contains(device.DeviceId.Trim()))
            .Select(device => device.DeviceId)
            .ToList() ?? [];
    }

    /// <summary>
    /// Builds a case-insensitive set of trimmed ids from two sources: placements whose kind
    /// normalizes to "air-conditioner-remote", and discovered devices with that kind. A null
    /// integration yields an empty set.
    /// </summary>
    private static HashSet<string> AirConditionerIds(IotIntegrationSettingsSnapshot? integration)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var placement in integration?.DevicePlacements ?? [])
        {
            if (placement is null || string.IsNullOrWhiteSpace(placement.DeviceId))
                continue;
            if (IotDeviceKinds.Normalize(placement.DeviceKind) == "air-conditioner-remote")
                ids.Add(placement.DeviceId.Trim());
        }
        foreach (var device in (integration?.LastDiscoveredDevices ?? [])
                     .Where(device => device is not null && !string.IsNullOrWhiteSpace(device.DeviceId))
                     .GroupBy(device => device.DeviceId.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // When a discovered id appears more than once, only its last entry in list order
            // decides the kind. A placement match adds the id whatever the discovery list says.
            if (IotDeviceKinds.Normalize(device.Last().Kind) == "air-conditioner-remote")
                ids.Add(device.Key);
        }
        return ids;
    }

    /// <summary>
    /// Returns true when the rule at first should replace the rule at second. It prefers the
    /// narrower temperature span, then the narrower seat span, then the lower index. Spans use raw
    /// rule values, and both entries must be non-null.
    /// </summary>
    internal static bool EnginePrefersOutdoor(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules,
        int first,
        int second)
    {
        var candidate = rules[first];
        var incumbent = rules[second];
        var widthOrder = (candidate.MaxTemperature - candidate.MinTemperature)
            .CompareTo(incumbent.MaxTemperature - incumbent.MinTemperature);
        if (widthOrder != 0)
            return widthOrder < 0;
        var seatOrder = (candidate.MaxOccupiedSeats - candidate.MinOccupiedSeats)
            .CompareTo(incumbent.MaxOccupiedSeats - incumbent.MinOccupiedSeats);
        return seatOrder == 0 ? first < second : seatOrder < 0;
    }

    /// <summary>
    /// A closed rectangle in tenths of a degree and seats; Index is the rule's position in the
    /// caller's list.
    /// </summary>
    internal readonly record struct OutdoorRect(
        int Index, int MinTenths, int MaxTenths, int MinSeats, int MaxSeats)
    {
        /// <summary>
        /// Both axes use inclusive bounds, so rectangles that only share an edge value still
        /// intersect.
        /// </summary>
        public bool Intersects(OutdoorRect other)
            => MinTenths <= other.MaxTenths && other.MinTenths <= MaxTenths
               && MinSeats <= other.MaxSeats && other.MinSeats <= MaxSeats;
    }

    internal static List<OutdoorRect> OutdoorRects(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules)
    {
        var rectangles = new List<OutdoorRect>(rules.Count);
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            if (rule is null)
                continue;
            var minimumTenths = Tenths(rule.MinTemperature, IotClimateRuleShape.MinimumTenths);
            // A non-finite bound falls back to the shape's domain edge, leaving that side open.
            // Raising the maximum to at least the minimum keeps the rectangle from being inverted.
            var maximumTenths = Math.Max(minimumTenths, Tenths(rule.MaxTemperature, IotClimateRuleShape.MaximumTenths));
            var minimumSeats = Math.Clamp(rule.MinOccupiedSeats, 0, MaximumSeats);
            var maximumSeats = Math.Clamp(rule.MaxOccupiedSeats, minimumSeats, MaximumSeats);
            rectangles.Add(new OutdoorRect(index, minimumTenths, maximumTenths,
                minimumSeats, maximumSeats));
        }
        return rectangles;
    }

    /// <summary>
    /// The temperature is clamped to -50..60 before conversion.
    /// </summary>
    private static int Tenths(double celsius, int fallbackTenths)
        => double.IsFinite(celsius)
            ? IotClimateRuleShape.ToTenths(Math.Clamp(celsius, -50, 60))
            : fallbackTenths;

    private static (int Minimum, int Maximum) SeatRange(IotClimateIndoorRuleSnapshot rule)
    {
        var minimum = Math.Clamp(rule.MinOccupiedSeats, 0, MaximumSeats);
        // The maximum is raised to at least the clamped minimum, so an inverted rule such as min
        // 12, max 5 becomes the single seat (12,12).
        var maximum = Math.Clamp(rule.MaxOccupiedSeats, minimum, MaximumSeats);
        return (minimum, maximum);
    }
}
