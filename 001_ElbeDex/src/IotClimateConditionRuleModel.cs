/*
 * Builds the list of devices that can carry an auxiliary climate condition rule, and edits those
 * rules as immutable records. BuildCards merges discovered devices, device placements and saved
 * rules into name-sorted cards. Each card pairs a candidate with its saved rule or a disabled
 * default. Editing helpers return new records made with `with`, and Same hands back the original
 * instance when an edit changes nothing. WithRule writes one rule back into the climate settings.
 * TryBuildLegacy parses text inputs for every card and either returns all resulting rules or none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static class IotClimateConditionRuleModel
{
    /// <summary>
    /// Sentinel for an open upper seat bound: ToggleMaxSeats, ShapeOf and LegacyInputOf treat a
    /// maximum equal to it as no limit, and a blank legacy maximum parses back to it.
    /// </summary>
    public const int NoMaxSeats = 9999;
    public const int MaximumLimitedSeats = 9998;
    /// <summary>
    /// Inclusive temperature range enforced by TryLegacyTemperature and IsValidTemperature and used
    /// as the clamp bounds in SetComparison.
    /// </summary>
    public const double MinimumTemperature = -50;
    public const double MaximumTemperature = 60;
    /// <summary>
    /// Pseudo-source reported by SourceOf and accepted by SetSource; it means the rule uses the
    /// main climate condition instead of its own temperature source.
    /// </summary>
    public const string Follow = "follow";
    /// <summary>
    /// Default bounds seeded when a comparison or source is chosen without existing values;
    /// HotMinimum and ColdMaximum also define the WhenHot and WhenCold presets.
    /// </summary>
    private const double HotMinimum = 26;
    private const double ColdMaximum = 18;
    private const double BetweenMinimum = 22;
    private const double BetweenSpan = 4;
    /// <summary>
    /// Upper seat limit offered by ToggleMaxSeats when the minimum seat count is smaller than it.
    /// </summary>
    private const int DefaultMaxSeats = 20;
    /// <summary>
    /// Minimum seat count written by every preset except FollowClimate; MatchingPreset requires
    /// exactly this value.
    /// </summary>
    private const int PresetMinimumSeats = 1;

    /// <summary>
    /// Returns the editor candidates from normalized settings. A device counted as a climate device
    /// is kept only if it already has a saved rule, so enabled, non-excluded climate devices are
    /// not offered as new auxiliaries.
    /// </summary>
    public static IReadOnlyList<HvacAuxCandidate> BuildCandidates(
        IotIntegrationSettingsSnapshot integration,
        IotClimateAutomationSettingsSnapshot climate)
    {
        ArgumentNullException.ThrowIfNull(integration);
        ArgumentNullException.ThrowIfNull(climate);
        var normalizedClimate = IotClimateAutomationDefaults.Normalize(climate);
        return BuildCards(integration, normalizedClimate.ConditionControlDevices,
            ClimateDeviceIds(normalizedClimate))
            .Select(card => card.Candidate)
            .Where(candidate => candidate.HasSavedRule || !candidate.IsClimateDevice)
            .ToList();
    }

    /// <summary>
    /// Unlike BuildCandidates, reads the saved rules from the climate settings as passed rather
    /// than normalized, and applies no filter. Only the climate-device flags come from normalized
    /// settings.
    /// </summary>
    public static IReadOnlyList<HvacAuxCandidate> BuildLegacyCandidates(
        IotIntegrationSettingsSnapshot integration,
        IotClimateAutomationSettingsSnapshot climate)
    {
        ArgumentNullException.ThrowIfNull(integration);
        ArgumentNullException.ThrowIfNull(climate);
        var candidates = BuildCards(
            integration,
            climate.ConditionControlDevices,
            ClimateDeviceIds(IotClimateAutomationDefaults.Normalize(climate)));
        return candidates.Select(card => card.Candidate).ToList();
    }

    /// <summary>
    /// New rules start enabled and follow the main condition. They power on whether or not the
    /// condition matches, have no temperature source or bounds, and allow 1 to NoMaxSeats seats.
    /// </summary>
    public static IotClimateConditionControlDeviceSnapshot CreateNew(
        HvacAuxCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return new IotClimateConditionControlDeviceSnapshot(
            candidate.DeviceId,
            candidate.DeviceName,
            candidate.DeviceKind,
            IsEnabled: true,
            UseIndependentCondition: false,
            PowerOnWhenConditionMatched: true,
            PowerOnWhenConditionNotMatched: true,
            TemperatureSource: "none",
            MinTemperature: null,
            MaxTemperature: null,
            MinOccupiedSeats: 1,
            MaxOccupiedSeats: NoMaxSeats);
    }

    public static string SourceOf(IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // A rule that does not use its own condition reports Follow, whatever TemperatureSource
        // still holds.
        if (!rule.UseIndependentCondition)
            return Follow;
        return IotClimateConditionTemperatureSources.Normalize(rule.TemperatureSource);
    }

    public static IotClimateConditionControlDeviceSnapshot SetSource(
        IotClimateConditionControlDeviceSnapshot rule,
        string sourceOrFollow)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Null becomes an empty string, and an empty string is rejected below as an unknown
        // source.
        var value = (sourceOrFollow ?? string.Empty).Trim().ToLowerInvariant();
        if (value == Follow)
            return Same(rule, rule with { UseIndependentCondition = false });
        if (value != "none" &&
            value != "indoor" &&
            value != "outdoor" &&
            value != "automation")
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceOrFollow), sourceOrFollow, "Unknown auxiliary temperature source.");
        }

        // Picking the source that is already active returns the same instance without touching the
        // bounds.
        if (rule.UseIndependentCondition &&
            IotClimateConditionTemperatureSources.Normalize(rule.TemperatureSource) == value)
            return rule;
        var next = rule with { UseIndependentCondition = true, TemperatureSource = value };
        // A real source with no bounds at all would make no comparison, so MinTemperature is
        // seeded. For example, switching a boundless rule to "indoor" yields "at least 26".
        if (value != "none" &&
            !rule.MinTemperature.HasValue && !rule.MaxTemperature.HasValue)
            next = next with { MinTemperature = HotMinimum };
        return Same(rule, next);
    }

    public static IotClimateConditionControlDeviceSnapshot SetComparison(
        IotClimateConditionControlDeviceSnapshot rule,
        HvacAuxComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Re-selecting the current comparison keeps any existing bounds untouched.
        if (ComparisonOf(rule) == comparison)
            return rule;

        var min = rule.MinTemperature;
        var max = rule.MaxTemperature;
        switch (comparison)
        {
            case HvacAuxComparison.None:
                min = null;
                max = null;
                break;
            // AtLeast and AtMost keep an existing bound on their side and drop the other one,
            // seeding 26 or 18 only when their side is empty.
            case HvacAuxComparison.AtLeast:
                min ??= HotMinimum;
                max = null;
                break;
            case HvacAuxComparison.AtMost:
                max ??= ColdMaximum;
                min = null;
                break;
            // Between fills whichever bound is missing from the other. With neither set it gives
            // 22 to 26. With only max 30 it gives min 26. With only min 40 it gives max 44.
            case HvacAuxComparison.Between:
                min ??= ClampTemperature(max.HasValue ? max.Value - BetweenSpan : BetweenMinimum);
                max ??= ClampTemperature(Math.Max(min.Value + BetweenSpan, HotMinimum));
                // Clamping can collapse the range. With only min 60, max becomes clamp(64) = 60,
                // so min is pulled down to 56.
                if (min >= max)
                    min = ClampTemperature(max.Value - BetweenSpan);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null);
        }
        return Same(rule, rule with { MinTemperature = min, MaxTemperature = max });
    }

    public static HvacAuxComparison ComparisonOf(
        IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The comparison is derived only from which bounds are present; the temperature source is
        // not consulted here.
        return (rule.MinTemperature.HasValue, rule.MaxTemperature.HasValue) switch
        {
            (true, true) => HvacAuxComparison.Between,
            (false, true) => HvacAuxComparison.AtMost,
            (true, false) => HvacAuxComparison.AtLeast,
            _ => HvacAuxComparison.None,
        };
    }

    public static IotClimateConditionControlDeviceSnapshot ToggleMaxSeats(
        IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Acts as a switch. A limited maximum becomes unlimited. An unlimited one becomes
        // max(MinOccupiedSeats, 20), so min 3 gives 20 and min 50 gives 50, capped at NoMaxSeats.
        var next = rule.MaxOccupiedSeats < NoMaxSeats
            ? NoMaxSeats
            : Math.Min(Math.Max(rule.MinOccupiedSeats, DefaultMaxSeats), NoMaxSeats);
        return Same(rule, rule with { MaxOccupiedSeats = next });
    }

    public static IotClimateConditionControlDeviceSnapshot ApplyPreset(
        IotClimateConditionControlDeviceSnapshot rule,
        HvacAuxPreset preset)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // FollowClimate keeps source, bounds and seats and changes only the condition mode and
        // power flags.
        if (preset == HvacAuxPreset.FollowClimate)
        {
            return Same(rule, rule with
            {
                UseIndependentCondition = false,
                PowerOnWhenConditionMatched = true,
                PowerOnWhenConditionNotMatched = false,
            });
        }

        // FollowClimate has returned already, so PresetTemplate yields a value here; an unknown
        // preset throws inside it.
        var template = PresetTemplate(preset)!.Value;
        return Same(rule, rule with
        {
            UseIndependentCondition = true,
            TemperatureSource = template.Source,
            MinTemperature = template.Min,
            MaxTemperature = template.Max,
            MinOccupiedSeats = PresetMinimumSeats,
            MaxOccupiedSeats = NoMaxSeats,
            PowerOnWhenConditionMatched = true,
            PowerOnWhenConditionNotMatched = false,
        });
    }

    public static HvacAuxPreset? MatchingPreset(
        IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Every preset writes power-on when matched and off when not matched, so any other flag
        // combination matches no preset.
        if (!rule.PowerOnWhenConditionMatched || rule.PowerOnWhenConditionNotMatched)
            return null;
        // Any following rule counts as FollowClimate, regardless of its stored bounds or seats.
        if (!rule.UseIndependentCondition)
            return HvacAuxPreset.FollowClimate;
        if (rule.MinOccupiedSeats != PresetMinimumSeats ||
            rule.MaxOccupiedSeats != NoMaxSeats)
            return null;
        var source = IotClimateConditionTemperatureSources.Normalize(rule.TemperatureSource);
        // WhenGuests is tried first. Its "none" source ignores the stored bounds. The temperature
        // presets need the exact source and both bounds, for example "indoor" with min 26 and no
        // max for WhenHot.
        foreach (var preset in new[]
        {
            HvacAuxPreset.WhenGuests,
            HvacAuxPreset.WhenHot,
            HvacAuxPreset.WhenCold
        })
        {
            var template = PresetTemplate(preset)!.Value;
            if (source == template.Source &&
                (template.Source == "none" ||
                 rule.MinTemperature == template.Min && rule.MaxTemperature == template.Max))
            {
                return preset;
            }
        }
        return null;
    }

    public static HvacAuxSentenceShape ShapeOf(
        IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The letter code groups shapes: A is follow; B/C have no comparison; D/E have a one-sided
        // bound; F/G have a range. The second letter of each pair is used when an upper seat limit
        // exists.
        var hasUpperSeat = rule.MaxOccupiedSeats < NoMaxSeats;
        if (!rule.UseIndependentCondition)
            return new HvacAuxSentenceShape('A', true, hasUpperSeat, HvacAuxComparison.None, false);
        var hasTemperature = IotClimateConditionTemperatureSources.Normalize(
                rule.TemperatureSource) != "none";
        // A source of "none" forces no comparison even if bounds remain stored on the rule.
        var comparison = hasTemperature ? ComparisonOf(rule) : HvacAuxComparison.None;
        var code = comparison is HvacAuxComparison.AtLeast or HvacAuxComparison.AtMost
            ? (hasUpperSeat ? 'E' : 'D')
            : comparison is HvacAuxComparison.Between
                ? (hasUpperSeat ? 'G' : 'F')
                : (hasUpperSeat ? 'C' : 'B');
        // The last argument is true only when a source is set but neither bound is, which is a
        // condition with nothing to compare.
        return new HvacAuxSentenceShape(
            code, false, hasUpperSeat, comparison,
            hasTemperature && comparison == HvacAuxComparison.None);
    }

    public static IReadOnlyList<HvacAuxRuleError> Validate(
        IotClimateConditionControlDeviceSnapshot rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Disabled or following rules are never reported, whatever values they hold.
        if (!rule.IsEnabled || !rule.UseIndependentCondition)
            return [];
        var deviceId = (rule.DeviceId ?? string.Empty).Trim();
        var errors = new List<HvacAuxRuleError>();
        var hasTemperature = IotClimateConditionTemperatureSources.Normalize(
                rule.TemperatureSource) != "none";
        // Null bounds count as valid; NaN fails the range pattern and is reported as invalid.
        var validTemperatures = IsValidTemperature(rule.MinTemperature) &&
            IsValidTemperature(rule.MaxTemperature);
        if (hasTemperature && !validTemperatures)
            errors.Add(new HvacAuxRuleError("aux.temperature-invalid", deviceId));
        // The seat check runs whether or not a temperature source is set, so one rule can collect
        // several errors.
        if (rule.MinOccupiedSeats < 0 || rule.MaxOccupiedSeats > NoMaxSeats ||
            rule.MinOccupiedSeats > rule.MaxOccupiedSeats)
            errors.Add(new HvacAuxRuleError("aux.seat-range-invalid", deviceId));
        // The order error is reported only when both temperatures are valid. A missing bound makes
        // the comparison false, so one-sided rules never get this error.
        if (hasTemperature && validTemperatures &&
            rule.MinTemperature > rule.MaxTemperature)
            errors.Add(new HvacAuxRuleError("aux.temperature-order", deviceId));
        return errors;
    }

    public static IotClimateConditionControlDeviceSnapshot? FindRule(
        IotClimateAutomationSettingsSnapshot climate,
        string deviceId)
    {
        ArgumentNullException.ThrowIfNull(climate);
        // The lookup trims the ID and ignores case, and returns null when no normalized rule
        // matches.
        var id = (deviceId ?? string.Empty).Trim();
        return IotClimateAutomationDefaults.Normalize(climate)
            .ConditionControlDevices
            .FirstOrDefault(rule => string.Equals(
                rule.DeviceId, id, StringComparison.OrdinalIgnoreCase));
    }

    public static IotClimateAutomationSettingsSnapshot WithRule(
        IotClimateAutomationSettingsSnapshot climate,
        string deviceId,
        IotClimateConditionControlDeviceSnapshot? rule)
    {
        ArgumentNullException.ThrowIfNull(climate);
        var id = (deviceId ?? string.Empty).Trim();
        if (id.Length == 0)
            throw new ArgumentException("Device ID is required.", nameof(deviceId));
        // Only the device list comes from normalized settings; every other member of the returned
        // record is the climate value as passed.
        var devices = IotClimateAutomationDefaults.Normalize(climate)
            .ConditionControlDevices
            .ToList();
        var index = devices.FindIndex(item =>
            string.Equals(item.DeviceId, id, StringComparison.OrdinalIgnoreCase));
        var original = index >= 0 ? devices[index] : null;
        // Record equality makes an identical rule, or removing a rule that does not exist, return
        // the input instance. As a result, RemoveAt only runs with a found index.
        if (Equals(original, rule))
            return climate;
        if (rule == null)
            devices.RemoveAt(index);
        else if (index >= 0)
            devices[index] = rule;
        else
            devices.Add(rule);
        return climate with { ConditionControlDevices = devices };
    }

    public static IotClimateConditionLegacyCardInput LegacyInputOf(
        IotClimateConditionControlDeviceSnapshot original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Bounds are shown with one decimal in invariant culture and seats in the current culture,
        // matching the cultures the legacy parsers use. An unlimited maximum is shown as an empty
        // field.
        return new IotClimateConditionLegacyCardInput(
            original.IsEnabled,
            original.UseIndependentCondition,
            original.TemperatureSource,
            original.MinTemperature?.ToString(
                "0.0", CultureInfo.InvariantCulture) ?? string.Empty,
            original.MaxTemperature?.ToString(
                "0.0", CultureInfo.InvariantCulture) ?? string.Empty,
            original.MinOccupiedSeats.ToString(CultureInfo.CurrentCulture),
            original.MaxOccupiedSeats == NoMaxSeats
                ? string.Empty
                : original.MaxOccupiedSeats.ToString(CultureInfo.CurrentCulture),
            original.PowerOnWhenConditionMatched,
            original.PowerOnWhenConditionNotMatched);
    }

    // Applies every card atomically; the first invalid populated value wins.
    public static bool TryBuildLegacy(
        IotIntegrationSettingsSnapshot integration,
        IotClimateAutomationSettingsSnapshot climate,
        IReadOnlyDictionary<string, IotClimateConditionLegacyCardInput> inputs,
        out IReadOnlyList<IotClimateConditionControlDeviceSnapshot> devices,
        out HvacAuxRuleError? error)
    {
        ArgumentNullException.ThrowIfNull(integration);
        ArgumentNullException.ThrowIfNull(climate);
        // Inputs are copied with case-insensitive keys so they match candidate IDs; null inputs
        // act as an empty map.
        var values = new Dictionary<string, IotClimateConditionLegacyCardInput>(
            inputs ?? new Dictionary<string, IotClimateConditionLegacyCardInput>(),
            StringComparer.OrdinalIgnoreCase);
        var saved = new List<IotClimateConditionControlDeviceSnapshot>();
        devices = saved;
        error = null;
        // The rules are used as passed, and the climate-ID set is empty, so no card is marked as a
        // climate device.
        foreach (var card in BuildCards(integration, climate.ConditionControlDevices, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
        {
            var candidate = card.Candidate;
            var original = card.Rule;
            // A card without input reuses its saved values through LegacyInputOf, so it
            // round-trips unchanged.
            var input = values.TryGetValue(candidate.DeviceId, out var found)
                ? found
                : LegacyInputOf(original);
            var isEnabled = input.IsEnabled;
            // Disabled cards with no saved rule are dropped, while disabled saved rules are kept
            // and updated.
            if (!isEnabled && !candidate.HasSavedRule)
                continue;
            var usesCondition = input.UseIndependentCondition;
            var source = input.TemperatureSource ?? original.TemperatureSource;
            double? min = null;
            double? max = null;
            // With source "none", both bounds stay null, so any stored temperatures are cleared.
            if (source != "none" &&
                (!TryLegacyTemperature(input.MinTemperatureText, out min) ||
                 !TryLegacyTemperature(input.MaxTemperatureText, out max)))
            {
                // Bad text is an error only for enabled rules that use their own condition; other
                // rules keep their stored bounds. If the minimum fails, the maximum is not parsed,
                // but both are replaced anyway.
                if (isEnabled && usesCondition)
                    return Fail("aux.temperature-invalid", original, out devices, out error);
                min = original.MinTemperature;
                max = original.MaxTemperature;
            }
            if (!TryLegacySeatRange(
                input.MinSeatsText,
                input.MaxSeatsText,
                out var minSeats,
                out var maxSeats))
            {
                // Seat text follows the same rule: fatal for enabled independent rules, otherwise
                // the stored seat range is kept.
                if (isEnabled && usesCondition)
                    return Fail("aux.seat-range-invalid", original, out devices, out error);
                minSeats = original.MinOccupiedSeats;
                maxSeats = original.MaxOccupiedSeats;
            }
            // A missing bound makes min > max false, so only two parsed bounds can raise the order
            // error.
            if (isEnabled && usesCondition && source != "none" &&
                min > max)
                return Fail("aux.temperature-order", original, out devices, out error);
            // The device name is refreshed from the current discovery or placement label.
            saved.Add(original with
            {
                DeviceName = candidate.DeviceName,
                IsEnabled = isEnabled,
                UseIndependentCondition = usesCondition,
                TemperatureSource = source,
                MinTemperature = min,
                MaxTemperature = max,
                MinOccupiedSeats = minSeats,
                MaxOccupiedSeats = maxSeats,
                PowerOnWhenConditionMatched = input.PowerOnWhenConditionMatched,
                PowerOnWhenConditionNotMatched = input.PowerOnWhenConditionNotMatched,
            });
        }
        return true;
    }

    private static List<(HvacAuxCandidate Candidate, IotClimateConditionControlDeviceSnapshot Rule)> BuildCards(
        IotIntegrationSettingsSnapshot integration,
        IEnumerable<IotClimateConditionControlDeviceSnapshot> rules,
        IReadOnlySet<string> climateDeviceIds)
    {
        // Null rules and blank IDs are dropped. When IDs differ only by case, the last rule in the
        // list wins.
        var explicitRules = (rules ?? Array.Empty<IotClimateConditionControlDeviceSnapshot>())
            .Where(rule => rule != null && !string.IsNullOrWhiteSpace(rule.DeviceId))
            .GroupBy(rule => rule.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var devices = new Dictionary<string, (string Id, string Name, string Kind)>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in integration.LastDiscoveredDevices ?? [])
        {
            if (device == null)
                continue;
            // A device is offered if it has a switch capability or is a relay. Air-conditioner
            // remotes and other devices are admitted only when a rule for them is already saved.
            var hasSwitch = (device.Capabilities ?? [])
                .Any(capability => string.Equals(capability, "switch", StringComparison.OrdinalIgnoreCase));
            var kind = IotDeviceKinds.Normalize(device.Kind);
            if (string.IsNullOrWhiteSpace(device.DeviceId) ||
                kind == "air-conditioner-remote" && !explicitRules.ContainsKey(device.DeviceId) ||
                !hasSwitch && kind != "relay" && !explicitRules.ContainsKey(device.DeviceId))
            {
                continue;
            }
            // Display names use label, then name, then ID, as the first non-blank value, trimmed.
            devices[device.DeviceId] = (
                device.DeviceId,
                FirstNotEmpty(device.Label, device.Name, device.DeviceId), kind);
        }
        foreach (var placement in integration.DevicePlacements ?? [])
        {
            if (placement == null || string.IsNullOrWhiteSpace(placement.DeviceId))
                continue;
            var kind = IotDeviceKinds.Normalize(placement.DeviceKind);
            // Placements admit relays or devices with saved rules. Because they are read after
            // discovery, their label and kind overwrite the discovered entry.
            if (kind != "relay" && !explicitRules.ContainsKey(placement.DeviceId))
                continue;
            devices[placement.DeviceId] = (
                placement.DeviceId,
                FirstNotEmpty(placement.DeviceLabel, placement.DeviceName, placement.DeviceId),
                kind);
        }
        foreach (var explicitRule in explicitRules.Values)
        {
            // Saved rules add only devices not seen elsewhere, using the stored name and kind as
            // they are.
            devices.TryAdd(
                explicitRule.DeviceId,
                (explicitRule.DeviceId,
                    FirstNotEmpty(explicitRule.DeviceName, explicitRule.DeviceId),
                    explicitRule.DeviceKind));
        }
        var cards = new List<(HvacAuxCandidate, IotClimateConditionControlDeviceSnapshot)>();
        // Cards are ordered by display name, ignoring case, in the current culture.
        foreach (var (id, name, kind) in devices.Values.OrderBy(
            candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            explicitRules.TryGetValue(id, out var saved);
            // Devices without a saved rule get a disabled default that follows the main condition,
            // powers on in both cases, and allows 1 to NoMaxSeats seats.
            var rule = saved ?? new IotClimateConditionControlDeviceSnapshot(
                id, name, kind, IsEnabled: false, PowerOnWhenConditionNotMatched: true,
                PowerOnWhenConditionMatched: true, UseIndependentCondition: false,
                "none", null, null, 1, NoMaxSeats);
            cards.Add((new HvacAuxCandidate(
                id,
                name,
                kind,
                HasSavedRule: saved != null,
                IsClimateDevice: climateDeviceIds.Contains(id.Trim())), rule));
        }
        return cards;
    }

    private static HashSet<string> ClimateDeviceIds(
        IotClimateAutomationSettingsSnapshot normalized)
    {
        // Enabled devices whose role is not "excluded" count as climate devices; IDs compare
        // without regard to case.
        return (normalized.Devices ?? [])
            .Where(device => device.IsEnabled && device.Role != "excluded")
            .Select(device => device.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FollowClimate has no template because it leaves source and bounds unchanged.
    /// </summary>
    private static (string Source, double? Min, double? Max)? PresetTemplate(
        HvacAuxPreset preset) => preset switch
    {
        HvacAuxPreset.WhenGuests => ("none", null, null),
        HvacAuxPreset.WhenHot => ("indoor", HotMinimum, null),
        HvacAuxPreset.WhenCold => ("indoor", null, ColdMaximum),
        HvacAuxPreset.FollowClimate => null,
        _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null),
    };

    /// <summary>
    /// Sets both outputs for the failure case and returns false, so TryBuildLegacy can return its
    /// result directly.
    /// </summary>
    private static bool Fail(
        string code,
        IotClimateConditionControlDeviceSnapshot original,
        out IReadOnlyList<IotClimateConditionControlDeviceSnapshot> devices,
        out HvacAuxRuleError error)
    {
        devices = Array.Empty<IotClimateConditionControlDeviceSnapshot>();
        error = new HvacAuxRuleError(code, (original.DeviceId ?? string.Empty).Trim());
        return false;
    }

    private static bool TryLegacyTemperature(string text, out double? result)
    {
        result = null;
        // A blank field means no bound and is accepted.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // The text is parsed in invariant culture without thousands separators, so "21.5" gives
        // 21.5, while "21,5" fails. NaN, infinities and values outside -50 to 60 are also
        // rejected.
        if (!double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) ||
            !double.IsFinite(value) || value is < MinimumTemperature or > MaximumTemperature)
            return false;
        result = value;
        return true;
    }

    private static bool TryLegacySeatRange(
        string minText,
        string maxText,
        out int minSeats,
        out int maxSeats)
    {
        // Blank fields keep these defaults, so "3" and "" give 3 to NoMaxSeats. "5" and "2" fail
        // the order check. On failure the outputs may hold partly parsed numbers, which the caller
        // replaces.
        minSeats = 0;
        maxSeats = NoMaxSeats;
        return (string.IsNullOrWhiteSpace(minText) || int.TryParse(
                minText, NumberStyles.Integer, CultureInfo.CurrentCulture, out minSeats)) &&
            (string.IsNullOrWhiteSpace(maxText) || int.TryParse(
                maxText, NumberStyles.Integer, CultureInfo.CurrentCulture, out maxSeats)) &&
            minSeats >= 0 && maxSeats <= NoMaxSeats && minSeats <= maxSeats;
    }

    private static bool IsValidTemperature(double? value)
    {
        return value is null or (>= MinimumTemperature and <= MaximumTemperature);
    }

    private static double ClampTemperature(double value)
    {
        return Math.Clamp(value, MinimumTemperature, MaximumTemperature);
    }

    private static IotClimateConditionControlDeviceSnapshot Same(
        IotClimateConditionControlDeviceSnapshot original,
        IotClimateConditionControlDeviceSnapshot next)
    {
        // Relies on record value equality so that an edit with no effect returns the very same
        // instance.
        return next.Equals(original) ? original : next;
    }

    private static string FirstNotEmpty(params string[] values)
    {
        // Returns an empty string when every value is null or whitespace.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
