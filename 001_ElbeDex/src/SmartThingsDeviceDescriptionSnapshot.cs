/*
 * Records describe a device by its components, each listing capability names, plus when the
 * description was fetched.
 */
namespace ElbeDex;

public sealed record SmartThingsDeviceComponentSnapshot(
    string ComponentId,
    List<string>? Capabilities = null,
    string Label = "");

public sealed record SmartThingsDeviceDescriptionSnapshot(
    string DeviceId,
    List<SmartThingsDeviceComponentSnapshot>? Components = null,
    string FetchedAtUtc = "");
