/*
 * Fetch outcomes and caps for image notices, where Manifest is the default kind. Twenty files at
 * the 10 MiB file cap make 200 MiB, twice MaxTotalBytes.
 */
namespace ElbeDex;

public enum ImageNoticeFetchKind
{
    Manifest,
    NotModified,
    NotSupported,
    NotAllowed,
    NotConfigured
}

public static class ImageNoticeLimits
{
    public const int MaxItems = 20;
    public const long MaxFileBytes = 10L * 1024 * 1024;
    public const long MaxTotalBytes = 100L * 1024 * 1024;
    public const int MaxStoredDimension = 3840;
    public const int MaxViewerDimension = 8192;
    public const long MaxViewerPixels = 40_000_000L;
    public const int MaxManifestBytes = 256 * 1024;
    public const int SchemaVersion = 1;
}
