/*
 * Counts how many automation features read indoor temperature and how many read outdoor
 * temperature, using climate settings, integration settings and RF remote profiles. Count first
 * normalizes both settings objects. It then works out whether an air conditioner is active and
 * builds three lists of source names, each keeping enabled rules only. Each list is counted per
 * side into one HvacTemperatureUses record. HasActiveAirConditioner matches climate device rules
 * against device placements and discovered devices, and WithoutNullItems strips null entries
 * before normalization. Nothing is kept between calls.
 */
namespace ElbeDex;

/// <summary>
/// The two flags never both hold and are both false without an active air conditioner; each count
/// is the number of enabled rules or profiles reading that side.
/// </summary>
public sealed record HvacTemperatureUses(
    bool ClimateIndoor,
    bool ClimateOutdoor,
    int CeilingFansIndoor,
    int CeilingFansOutdoor,
    int AuxIndoor,
    int AuxOutdoor,
    int IrIndoor,
    int IrOutdoor);

public static class HvacTemperatureConsumers
{
    /// <summary>
    /// rfProfiles may be null and is then treated as empty.
    /// </summary>
    public static HvacTemperatureUses Count(
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration,
        IReadOnlyList<RfRemoteProfileSnapshot> rfProfiles)
    {
        // Null list entries are removed and LearningProfiles cleared before normalization, so
        // normalization never sees them.
        var normalizedClimate = IotClimateAutomationDefaults.Normalize(WithoutNullItems(climate));
        var normalizedIntegration = HvacSensorSelection.NormalizeIntegration(integration);
        // Any normalized mode other than "indoor-temperature" counts the air conditioner as an
        // outdoor consumer.
        var climateIndoor = normalizedClimate.Mode == "indoor-temperature";
        var hasAc = HasActiveAirConditioner(normalizedClimate, normalizedIntegration);

        // A condition rule counts only when it is enabled, marked independent and given at least
        // one temperature bound; its source is resolved against the climate mode.
        var conditionSources = (normalizedClimate.ConditionControlDevices ?? new())
            .Where(rule => rule.IsEnabled && rule.UseIndependentCondition && (rule.MinTemperature.HasValue || rule.MaxTemperature.HasValue))
            .Select(rule => IotClimateConditionTemperatureSources.Resolve(rule.TemperatureSource, normalizedClimate.Mode))
            .ToList();
        // Profiles are grouped by ProfileId ignoring case, and only the last of each group is
        // kept, so an earlier duplicate is ignored even when its fan automation is enabled.
        var fanSources = (rfProfiles ?? Array.Empty<RfRemoteProfileSnapshot>())
            .Where(profile => profile is not null && !string.IsNullOrWhiteSpace(profile.ProfileId))
            .GroupBy(profile => profile.ProfileId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(profile => profile.FanTemperatureAutomation?.IsEnabled == true)
            .Select(profile => RfFanTemperaturePlanner.Normalize(profile.FanTemperatureAutomation!).TemperatureSource)
            .ToList();
        // IR rules count only when their DeviceId belongs to a placement whose kind normalizes to
        // "ir-remote"; the match ignores case.
        var irRemoteDeviceIds = (normalizedIntegration.DevicePlacements ?? new())
            .Where(placement => IotDeviceKinds.Normalize(placement.DeviceKind) == "ir-remote")
            .Select(placement => placement.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var irSources = (normalizedIntegration.IrTemperatureRules ?? new())
            .Where(rule => rule.IsEnabled && irRemoteDeviceIds.Contains(rule.DeviceId))
            .Select(rule => IrRemoteTemperatureRuleSources.Normalize(rule.Source))
            .ToList();

        // A fan source of "both" counts on both sides, e.g. sources indoor, both, outdoor give 2
        // indoor and 2 outdoor; condition and IR sources count only on an exact "indoor" or
        // "outdoor".
        return new HvacTemperatureUses(
            hasAc && climateIndoor,
            hasAc && !climateIndoor,
            fanSources.Count(source => source is "indoor" or "both"),
            fanSources.Count(source => source is "outdoor" or "both"),
            conditionSources.Count(source => source == "indoor"),
            conditionSources.Count(source => source == "outdoor"),
            irSources.Count(source => source == "indoor"),
            irSources.Count(source => source == "outdoor"));
    }

    /// <summary>
    /// True when some enabled, non-excluded climate device rule points at a device known as an
    /// air-conditioner remote, either from placements or from the last discovery.
    /// </summary>
    private static bool HasActiveAirConditioner(
        IotClimateAutomationSettingsSnapshot climate,
        IotIntegrationSettingsSnapshot integration)
    {
        // Ids are trimmed on both sides and compared ignoring case, so " AC1" in a rule matches
        // "ac1" in a placement.
        var airConditionerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var placement in integration.DevicePlacements ?? new List<IotDevicePlacementSnapshot>())
        {
            if (!string.IsNullOrWhiteSpace(placement.DeviceId)
                && IotDeviceKinds.Normalize(placement.DeviceKind) == "air-conditioner-remote")
            {
                airConditionerIds.Add(placement.DeviceId.Trim());
            }
        }

        // Discovered devices go into the same set, so an air conditioner known only from discovery
        // still counts, and ids found in both places collapse into one entry.
        foreach (var device in integration.LastDiscoveredDevices ?? new List<SmartThingsDeviceSnapshot>())
        {
            if (!string.IsNullOrWhiteSpace(device.DeviceId)
                && IotDeviceKinds.Normalize(device.Kind) == "air-conditioner-remote")
            {
                airConditionerIds.Add(device.DeviceId.Trim());
            }
        }

        return (climate.Devices ?? new List<IotClimateAutomationDeviceRuleSnapshot>())
            .Any(rule => rule.IsEnabled
                && IotClimateAutomationDeviceRoles.Normalize(rule.Role) != "excluded"
                && airConditionerIds.Contains(rule.DeviceId.Trim()));
    }

    /// <summary>
    /// Builds a copy with new lists; the caller's snapshot and lists are left as they were.
    /// </summary>
    private static IotClimateAutomationSettingsSnapshot WithoutNullItems(IotClimateAutomationSettingsSnapshot climate) =>
        climate with
        {
            Devices = climate.Devices?.Where(rule => rule is not null).ToList(),
            OutdoorRules = climate.OutdoorRules?.Where(rule => rule is not null).ToList(),
            IndoorRules = climate.IndoorRules?.Where(rule => rule is not null).ToList(),
            LearningProfiles = null,
            ConditionControlDevices = climate.ConditionControlDevices?.Where(rule => rule is not null).ToList()
        };
}
