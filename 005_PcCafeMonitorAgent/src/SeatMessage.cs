/*
 * Plain data carrier for one seat message; every string property starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace PcCafeMonitorAgent;

public sealed class SeatMessage
{
    public string MessageId { get; set; } = string.Empty;
    public string PcNumber { get; set; } = string.Empty;
    public string SenderKind { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string SentAtUtc { get; set; } = string.Empty;
    public string BroadcastId { get; set; } = string.Empty;
}
