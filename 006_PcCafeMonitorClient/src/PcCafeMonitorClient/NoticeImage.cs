using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>What a notice image's own bytes say it is.</summary>
internal enum NoticeImageKind
{
    Unknown,
    Jpeg,
    Png
}

/// <summary>One checked picture: the exact bytes the manifest vouched for and the size read from their header.</summary>
internal sealed record NoticeImage(string File, byte[] Bytes, int Width, int Height, NoticeImageKind Kind);

/// <summary>What a click or skip did to the viewer pass.</summary>
internal enum NoticeClickResult
{
    Ignored,
    Advanced,
    Finished
}

/// <summary>
/// One notice directory as the loader found it: the manifest, the images that passed every
/// check, the reasons others were skipped, and an error when the manifest itself failed.
/// </summary>
internal sealed record NoticeLoadResult(ImageNoticeManifest? Manifest, IReadOnlyList<NoticeImage> Images,
    IReadOnlyList<string> Skipped, string? Error)
{
    /// <summary>True when a showable manifest loaded without error and at least one image is usable.</summary>
    public bool CanShow => Error is null && Manifest?.IsShowable == true && Images.Count > 0;
}

/// <summary>A started notice viewer whose exit code can be awaited.</summary>
internal interface INoticeProcess
{
    Task<int> WaitForExitAsync(CancellationToken cancellationToken);
}
