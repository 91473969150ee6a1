/*
 * Bundles a device ID, a baseline settings snapshot and a list of seat numbers.
 */
namespace ElbeDex;

public sealed record HvacAcSeatMappingRequest(
    string DeviceId,
    IotIntegrationSettingsSnapshot Baseline,
    IReadOnlyList<string> SeatNumbers);
