namespace PcCafeMonitorAgent;

/// <summary>
/// Display row for one seat. Every field is preformatted text and defaults to empty, never null.
/// </summary>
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
}
