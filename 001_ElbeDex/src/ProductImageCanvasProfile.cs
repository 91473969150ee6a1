/*
 * Pixel sizes for product images; the export size is exactly three times the detail size, 1560 ×
 * 1383 against 520 × 461.
 */
namespace ElbeDex;

public static class ProductImageCanvasProfile
{
    public const int DetailImageWidth = 520;
    public const int DetailImageHeight = 461;
    public const int ClientCardImageWidth = 520;
    public const int ClientCardImageHeight = 392;
    public const int ExportWidth = 1560;
    public const int ExportHeight = 1383;
    public const int EditorPreviewWidth = 480;
    public const int EditorPreviewHeight = 426;
}
