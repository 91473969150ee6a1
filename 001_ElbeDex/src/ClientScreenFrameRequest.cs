/*
 * Describes a screen frame request for one PC, defaulting to width 1280, height 720 and quality
 * 45.
 */
namespace ElbeDex;

public sealed record ClientScreenFrameRequest(
    string RequestId,
    string PcNumber,
    int MaxWidth = 1280,
    int Quality = 45,
    int TargetHeight = 720,
    bool CropToSquare = false);
