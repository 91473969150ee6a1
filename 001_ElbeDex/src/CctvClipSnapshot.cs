/*
 * Immutable clip record as stored in the catalog JSON; timestamps are kept as strings, and file
 * size, status and error message have defaults.
 */
namespace ElbeDex;

public sealed record CctvClipSnapshot(
    string ClipId,
    string OrderId,
    string SeatLabel,
    string DeviceKey,
    string DeviceName,
    string DeviceAddress,
    int CameraNumber,
    int ChannelNumber,
    string StartedAtUtc,
    string EndedAtUtc,
    string CapturedAtUtc,
    string FileName,
    long FileSizeBytes = 0,
    string Status = "ready",
    string ErrorMessage = "");
