/*
 * Holds a popup's design settings with default size, color and background-image placement. A
 * helper reduces any stretch-mode string to one of four known lowercase values.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed record ClientLinePopupDesignSnapshot(
    bool UseCustomDesign = false,
    string BackgroundImageAssetId = "",
    string BackgroundImageContentType = "",
    string BackgroundColor = "#101724",
    double Width = 560,
    double Height = 640,
    List<ClientLinePopupTextElementSnapshot> TextElements = null,
    string BackgroundImageStretch = ClientLinePopupBackgroundStretches.UniformToFill,
    double BackgroundImageOffsetX = 0,
    double BackgroundImageOffsetY = 0,
    double BackgroundImageScale = 1,
    double BackgroundImageOpacity = 1);

public static class ClientLinePopupBackgroundStretches
{
    public const string UniformToFill = "uniformtofill";
    public const string Uniform = "uniform";
    public const string Fill = "fill";
    public const string Custom = "custom";

    public static string Normalize(string stretch)
    {
        // Null becomes empty, and the value is trimmed and lowercased, so "  Fill " gives "fill".
        // Anything unrecognized, including an empty value, falls back to uniformtofill.
        var normalized = (stretch ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == Uniform || normalized == Fill || normalized == Custom
            ? normalized : UniformToFill;
    }
}
