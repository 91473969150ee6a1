/*
 * Immutable snapshots of one seat's audio device list and of a board layout overlay, each stamped
 * with a string time.
 */
namespace ElbeDex;

public sealed record SeatAudioDeviceInventorySnapshot(
    string PcNumber,
    IReadOnlyList<ClientAudioRenderDeviceSnapshot> Devices,
    string UpdatedAtUtc);

public sealed record CounterBoardLayoutSnapshot(
    bool IsConfigured,
    string LayoutOverlayJson,
    string UpdatedAtUtc);
