/*
 * Maps a SmartThings category string and a set of capability names to one of four device-kind
 * labels, or "unknown", by testing rules in a fixed order and returning the first one that
 * matches.
 */
namespace ElbeDex;

public static class SmartThingsDeviceClassifier
{
    public static string Classify(string? category, IEnumerable<string>? capabilities)
    {
        // Null capabilities become an empty set, and lookups ignore case, so a capability named
        // "Switch" still matches the "switch" rule below.
        var set = new HashSet<string>(capabilities ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var normalizedCategory = (category ?? string.Empty).Trim();

        // Tested first, so a device reporting both airConditionerMode and temperatureMeasurement
        // is classified as air-conditioner-remote rather than temperature-sensor.
        if (normalizedCategory.Contains("AirConditioner", StringComparison.OrdinalIgnoreCase)
            || set.Contains("airConditionerMode")
            || set.Contains("airConditionerFanMode")
            || set.Contains("thermostatCoolingSetpoint")
            || set.Contains("airConditionerCoolingSetpoint"))
        {
            return "air-conditioner-remote";
        }

        if (normalizedCategory.Contains("Temperature", StringComparison.OrdinalIgnoreCase)
            || set.Contains("temperatureMeasurement"))
        {
            return "temperature-sensor";
        }

        // Category matching is substring-based, so a category such as "GarageDoor" also lands
        // here.
        if (normalizedCategory.Contains("ContactSensor", StringComparison.OrdinalIgnoreCase)
            || normalizedCategory.Contains("Door", StringComparison.OrdinalIgnoreCase)
            || set.Contains("contactSensor")
            || set.Contains("doorControl"))
        {
            return "door-sensor";
        }

        if (normalizedCategory.Contains("Switch", StringComparison.OrdinalIgnoreCase)
            || normalizedCategory.Contains("Outlet", StringComparison.OrdinalIgnoreCase)
            || normalizedCategory.Contains("Relay", StringComparison.OrdinalIgnoreCase)
            || set.Contains("switch")
            || set.Contains("switchLevel"))
        {
            return "relay";
        }

        // Reached when the category is null or blank and no recognised capability is present.
        return "unknown";
    }
}
