/*
 * Records describe battery reports per device and seat, while BatteryValidation turns a client
 * snapshot into a bounded form or rejects it. Normalize checks the capture time, then filters,
 * cleans and deduplicates devices, mapping each enumerated field onto a fixed set of values with a
 * fallback; Text and Id are its shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>The battery snapshot and history of one device at a seat.</summary>
public sealed record BatteryDeviceReport(string PcNumber, BatteryDevice Device, DateTime LastSeenAtUtc, bool Present,
    IReadOnlyList<BatteryPoint> Points, double? EstimatedDays = null);

/// <summary>Latest collection state for one seat.</summary>
public sealed record BatterySeatCollection(string PcNumber, DateTime CapturedAtUtc, string Status, int DeviceCount);

public sealed record BatteryReport(DateTime ToUtc, int SampleMinutes, int RetentionDays, bool StorageHealthy,
    IReadOnlyList<BatteryDeviceReport> Devices, IReadOnlyList<BatterySeatCollection> Collections, int ChartBucketHours = 12, BatteryCollectionControl? Collection = null,
    string? StorageIssue = null);

/// <summary>Defensive normalization and shared validation for untrusted battery payloads.</summary>
public static class BatteryValidation {
    /// <summary>
    /// Control characters are removed before the max cut, and null yields an empty string.
    /// </summary>
    public static string Text(string? value, int max = 120) => new(
        (value ?? "").Where(c => !char.IsControl(c)).Take(max).ToArray());
    /// <summary>
    /// Accepts only 32 to 64 lowercase hex characters; \A and \z anchor the whole string, so a
    /// trailing newline fails.
    /// </summary>
    public static bool Id(string? id) => id is not null && Regex.IsMatch(id, @"\A[a-f0-9]{32,64}\z");
    public static ClientBatterySnapshot? Normalize(ClientBatterySnapshot? input, DateTime? now = null) {
        // An Unspecified kind cannot be converted to UTC reliably, so such snapshots are dropped.
        if (input is null || input.CapturedAtUtc.Kind == DateTimeKind.Unspecified) return null;
        var capturedAtUtc = input.CapturedAtUtc.ToUniversalTime();
        var reference = now ?? DateTime.UtcNow;
        // The accepted window runs from 30 days back to one minute ahead of the reference time,
        // which callers can pin through now.
        if (capturedAtUtc > reference.AddMinutes(1) || capturedAtUtc < reference.AddDays(-30)) return null;
        // Only the first 32 entries are considered, before filtering. For a duplicate id the entry
        // with a Percent wins: [null, 80] keeps the 80 one; with none, the first stays.
        var devices = (input.Devices ?? []).Take(32)
            .Where(d => d is not null && Id(d.DeviceId) && !BatteryDevicePolicy.IsKnownWired(Text(d.Name)))
            .Select(d => d with {
                Name = Text(d.Name), Kind = NormalizeKind(d),
                Transport = d.Transport is "bluetooth" or "ble" or "receiver" or "usb" ? d.Transport : "unknown",
                Percent = d.Percent.HasValue && d.Percent.Value is >= 0 and <= 100 ? d.Percent : null,
                Level = d.Level is "critical" or "low" or "normal" or "full" ? d.Level : "unknown",
                Power = d.Power is "rechargeable" or "replaceable" ? d.Power : "unknown",
                Source = d.Source is "hidpp1004" or "hidpp1000" or "hidpp1001" or "vxe-compx" or "dareu-hid" or "windows" or "ble-gatt" or "corsair-void" or "corsair-v2" ? d.Source : "unknown",
                Millivolts = d.Millivolts is >= 500 and <= 20000 ? d.Millivolts : null
            }).GroupBy(d => d.DeviceId).Select(g => g.OrderByDescending(d => d.Percent.HasValue).First()).ToArray();
        // An unknown status becomes unavailable, and the epoch is capped at 32 characters.
        return new ClientBatterySnapshot(capturedAtUtc, devices,
            input.Status is "ok" or "partial" or "timeout" or "unavailable" ? input.Status : "unavailable",
            Text(input.CollectionEpoch, 32));
    }
    private static string NormalizeKind(BatteryDevice device) {
        // Receiver devices on a hidpp source whose name the policy matches become headsets
        // whatever Kind was sent.
        if (device.Transport == "receiver" && device.Source is "hidpp1000" or "hidpp1001" or "hidpp1004" &&
            BatteryDevicePolicy.IsLogitechProX2(Text(device.Name)))
            return "headset";
        // Any other kind, including null, becomes other.
        return device.Kind is "mouse" or "keyboard" or "headset" ? device.Kind : "other";
    }
}

public sealed record BatteryReportEnvelope(string Encoding, string Data);
