/*
 * Caps for counter recipe images and body size. Twelve images of 5 MiB each would be 60 MiB, so
 * the 24 MiB total admits at most four images at the full 5 MiB.
 */
namespace ElbeDex;

public static class CounterRecipeLimits
{
    public const int MaxImages = 12;
    public const int MaxImageBytes = 5 * 1024 * 1024;
    public const int MaxTotalImageBytes = 24 * 1024 * 1024;
    public const int MaxImagePixelSide = 8000;
    public const long MaxImagePixels = 40_000_000L;
    public const int MaxBodyDeltaLength = 96 * 1024;
    public const int MaxBodyOperations = 4000;
    public const int CidExpansionPerImage = 64;
    public const int MaxCidLength = 40;
    public const string CidPrefix = "cid:";
}
