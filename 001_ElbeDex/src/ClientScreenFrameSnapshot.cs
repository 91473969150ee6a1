/*
 * Immutable record for one captured screen image, held as Base64 text with its size, where Error
 * defaults to empty.
 */
namespace ElbeDex;

public sealed record ClientScreenFrameSnapshot(
    string RequestId,
    string PcNumber,
    bool Success,
    string CapturedAtUtc,
    string ContentType,
    string Base64Image,
    int Width,
    int Height,
    string Error = "");
