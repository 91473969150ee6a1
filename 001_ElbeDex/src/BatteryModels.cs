/*
 * Defines records for battery devices, collection settings, snapshots and readings, and reduces a
 * battery report to the latest devices for each PcNumber. Current takes, for each PcNumber, the
 * newest collection time, keeps the device rows seen at exactly that time, and drops repeated
 * DeviceIds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record BatteryDevice(
    string DeviceId,
    string Name,
    string Kind,
    string Transport,
    int? Percent = null,
    string Level = "unknown",
    bool? Charging = null,
    string Power = "unknown",
    string Source = "unknown",
    int? Millivolts = null);

public sealed record BatteryCollectionControl(
    bool Enabled = false,
    DateTime? EnabledAtUtc = null,
    string Epoch = "",
    int IntervalMinutes = 15,
    long Revision = 0);

public sealed record BatteryCollectionRequest(bool Enabled);

public sealed record ClientBatterySnapshot(
    DateTime CapturedAtUtc,
    IReadOnlyList<BatteryDevice> Devices,
    string Status = "ok",
    string CollectionEpoch = "");

public sealed record BatteryPoint(
    DateTime AtUtc,
    int? Percent,
    string Level,
    bool? Charging);

public static class BatteryInventory
{
    public static BatteryReport Current(BatteryReport report)
    {
        // Several collections for one PcNumber collapse to their latest CapturedAtUtc.
        var collected = report.Collections.GroupBy(c => c.PcNumber)
            .ToDictionary(g => g.Key, g => g.Max(c => c.CapturedAtUtc));
        var devices = report.Devices.GroupBy(d => d.PcNumber)
            .SelectMany(seat => {
                // Without a collection, the newest LastSeenAtUtc is used instead. If a collection
                // time matches no device row exactly, that PcNumber contributes nothing.
                var at = collected.GetValueOrDefault(seat.Key, seat.Max(d => d.LastSeenAtUtc));
                // Among rows sharing a DeviceId, one with a Percent wins. OrderByDescending is
                // stable, so ties keep input order.
                return seat.Where(d => d.LastSeenAtUtc == at).GroupBy(d => d.Device.DeviceId)
                    .Select(g => g.OrderByDescending(d => d.Device.Percent.HasValue).First());
            }).ToArray();
        // Only Devices is replaced; Collections stays as given.
        return report with { Devices = devices };
    }
}
