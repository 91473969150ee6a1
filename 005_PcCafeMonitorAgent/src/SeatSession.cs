/*
 * Holds the mutable state of one seat client connection: identity and address fields, the
 * WebSocket, a one-at-a-time send gate, pending completions and telemetry and heartbeat
 * timestamps. NextRequestId hands out sequence numbers atomically. The computed properties derive
 * connection and online status from the socket state and the latest contact time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

internal sealed class SeatSession
{
    /// <summary>
    /// Changed only through Interlocked, so concurrent callers of NextRequestId never get the same
    /// value; the first id returned is "1".
    /// </summary>
    private long _sequence;

    public required string ClientId { get; init; }
    public string PcNumber { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public string RemoteIp { get; set; } = string.Empty;
    public string LocalIp { get; set; } = string.Empty;
    public string BatteryControlEpoch { get; set; } = "";
    public DateTime BatteryControlSentAtUtc { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public WebSocket? Socket { get; set; }
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds it at a time.
    /// </summary>
    public SemaphoreSlim SendGate { get; } = new(1, 1);
    /// <summary>
    /// A ConcurrentDictionary with ordinal keys, so several threads can add and remove completions
    /// at once.
    /// </summary>
    public ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> Pending { get; } = new(StringComparer.Ordinal);
    public CancellationTokenSource Closed { get; set; } = new();
    public DateTime LastTelemetryAtUtc { get; set; } = DateTime.MinValue;
    public DateTime LastHeartbeatAtUtc { get; set; } = DateTime.MinValue;
    public string LastTelemetryError { get; set; } = string.Empty;
    public string DisconnectReason { get; set; } = "연결 종료";
    public JsonObject? LastSeat { get; set; }
    public JsonNode? Thumbnail { get; set; }
    public bool ThumbnailDirty { get; set; }
    public int TelemetryFrames { get; set; }
    public DateTime TelemetryErrorLoggedAtUtc { get; set; }
    public DateTime ConnectedAtUtc { get; set; } = DateTime.MinValue;
    public DateTime DisconnectedAtUtc { get; set; } = DateTime.MinValue;
    public bool ClientReportsPrevious { get; init; }
    public string ClientPreviousDisconnect { get; init; } = string.Empty;
    public bool IssuedSecret { get; init; }
    public bool Welcomed { get; set; }
    public string TransportCause { get; set; } = string.Empty;

    public string NextRequestId()
    {
        return Interlocked.Increment(ref _sequence).ToString(CultureInfo.InvariantCulture);
    }

    public bool Connected => Socket?.State == WebSocketState.Open;
    /// <summary>
    /// The later of the heartbeat and telemetry times; both start at MinValue until set.
    /// </summary>
    public DateTime LastContactAtUtc => LastHeartbeatAtUtc > LastTelemetryAtUtc ? LastHeartbeatAtUtc : LastTelemetryAtUtc;
    /// <summary>
    /// Needs an open socket and contact within the last 45 seconds; with both contact times still
    /// at MinValue this is false.
    /// </summary>
    public bool Online => Connected && DateTime.UtcNow - LastContactAtUtc < TimeSpan.FromSeconds(45);
}
