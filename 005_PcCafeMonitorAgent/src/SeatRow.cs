/*
 * Turns a SeatSession into a row of display strings, reading its numeric and text fields out of
 * the session's last telemetry JSON. Missing or wrongly typed values become empty strings rather
 * than errors.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

public sealed class SeatRow
{
    public string PcNumber { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Cpu { get; init; } = string.Empty;
    public string Gpu { get; init; } = string.Empty;
    public string Ram { get; init; } = string.Empty;
    public string Temp { get; init; } = string.Empty;
    public string Foreground { get; init; } = string.Empty;
    public string LastSeen { get; init; } = string.Empty;

    /// <summary>The row for a session, from its last telemetry as <see cref="SeatRegistry.UpdateTelemetry"/> keeps it.</summary>
    internal static SeatRow From(SeatSession session)
    {
        // At walks the path one object key at a time. If LastSeat is null, or any step is missing
        // or not an object, the result is null; a final node that is not a JsonValue is null too.
        JsonValue? At(params string[] path) => path.Aggregate((JsonNode?)session.LastSeat, (node, name) => (node as JsonObject)?[name]) as JsonValue;
        // Formats with at most one decimal in invariant culture: 42.37 becomes "42.4%" and 50.0
        // becomes "50%".
        string Number(string unit, params string[] path) =>
            At(path) is { } value && value.TryGetValue<double>(out var number) ? number.ToString("0.#", CultureInfo.InvariantCulture) + unit : string.Empty;
        // DateTime.MinValue marks a session never contacted and gives an empty LastSeen. Otherwise
        // the UTC time is shown as local HH:mm:ss.
        return new SeatRow
        {
            PcNumber = session.PcNumber, Name = session.ComputerName, Ip = session.RemoteIp, State = session.Online ? "온라인" : "오프라인",
            Cpu = Number("%", "hardware", "cpu", "usagePercent"), Gpu = Number("%", "hardware", "gpu", "usagePercent"),
            Ram = Number("%", "hardware", "ram", "usagePercent"), Temp = Number("°C", "temperature", "cpuC"),
            Foreground = At("processSummary", "foregroundProcessName") is { } name && name.TryGetValue<string>(out var app) ? app : string.Empty,
            LastSeen = session.LastContactAtUtc == DateTime.MinValue ? string.Empty : session.LastContactAtUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        };
    }
}
