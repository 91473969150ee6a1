/*
 * Holds one image generation request: product details, target pixel size, an optional current
 * image in base64, and model, quality and purpose settings.
 */
namespace ElbeDex;

public sealed record AiProductImageGenerationRequest(
    string ProductId,
    string ProductName,
    string Category,
    string Description,
    string ThemeLayout,
    int TargetWidth,
    int TargetHeight,
    string CurrentImageBase64 = "",
    string CurrentImageFileName = "",
    string CurrentImageContentType = "",
    string Model = "gpt-image-2",
    string Quality = "medium",
    string ImagePurpose = "product");
