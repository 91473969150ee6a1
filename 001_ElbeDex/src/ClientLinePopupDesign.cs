/*
 * Normalizes a popup layout snapshot into bounded, well-formed values. Normalize is the entry
 * point: it first clamps the canvas width and height, then normalizes each text element against
 * that clamped size. It also trims the asset fields, validates colors and fixes the background
 * image stretch, offset, scale and opacity. CreateDefaultElements builds a starter set of centered
 * text elements sized to a given width, and the upload records carry login image data.
 */
using System.Text.RegularExpressions;

namespace ElbeDex;

public sealed record ClientLinePopupTextElementSnapshot(
    string ElementId,
    string Text,
    double X,
    double Y,
    double Width,
    double FontSize = 16d,
    bool IsBold = false,
    string Color = "#FFFFFF",
    string Alignment = ClientLinePopupTextAlignments.Left);

public static class ClientLinePopupTextAlignments
{
    public const string Left = "left";
    public const string Center = "center";
    public const string Right = "right";

    public static string Normalize(string? alignment)
    {
        var normalized = (alignment ?? string.Empty).Trim().ToLowerInvariant();
        // Anything other than center or right becomes left, including null or unknown values; "
        // CENTER " becomes "center".
        return normalized is Center or Right ? normalized : Left;
    }
}

public static class ClientLinePopupDesignDefaults
{
    public const string DefaultBackgroundColor = "#101724";
    public const double DefaultWidth = 560d;
    public const double DefaultHeight = 640d;
    public const double MinWidth = 360d;
    public const double MaxWidth = 1400d;
    public const double MinHeight = 320d;
    public const double MaxHeight = 1000d;
    public const int MaxTextElements = 30;
    public const int MaxTextLength = 500;
    /// <summary>
    /// Accepts only # followed by exactly 6 or 8 hex digits, so a short form like "#FFF" falls
    /// back.
    /// </summary>
    private static readonly Regex HexColorPattern = new("^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);

    public static ClientLinePopupDesignSnapshot? Normalize(ClientLinePopupDesignSnapshot? design)
    {
        if (design is null)
        {
            return null;
        }

        // Size is clamped first because each element's position and width are bounded by the
        // clamped canvas, not the requested one.
        var width = ClampSize(design.Width, MinWidth, MaxWidth, DefaultWidth);
        var height = ClampSize(design.Height, MinHeight, MaxHeight, DefaultHeight);
        // Null entries are dropped before Take, so up to 30 non-null elements survive and any
        // beyond that are discarded.
        var elements = (design.TextElements ?? [])
            .Where(element => element is not null)
            .Take(MaxTextElements)
            .Select(element => NormalizeElement(element, width, height))
            .ToList();

        return new ClientLinePopupDesignSnapshot(
            design.UseCustomDesign,
            (design.BackgroundImageAssetId ?? string.Empty).Trim(),
            (design.BackgroundImageContentType ?? string.Empty).Trim(),
            NormalizeColor(design.BackgroundColor, DefaultBackgroundColor),
            width,
            height,
            elements,
            ClientLinePopupBackgroundStretches.Normalize(design.BackgroundImageStretch),
            NormalizeOffset(design.BackgroundImageOffsetX),
            NormalizeOffset(design.BackgroundImageOffsetY),
            NormalizeScale(design.BackgroundImageScale),
            NormalizeOpacity(design.BackgroundImageOpacity));
    }

    public static double NormalizeScale(double scale)
    {
        // Zero, negative, NaN and infinite scales reset to 1; otherwise 12 becomes 8 and 0.001
        // becomes 0.05.
        if (!double.IsFinite(scale) || scale <= 0d)
        {
            return 1d;
        }

        return Math.Round(Math.Clamp(scale, 0.05d, 8d), 3);
    }

    public static double NormalizeOpacity(double opacity)
    {
        // A zero or negative opacity resets to 1 (fully opaque) rather than 0.05; 0.456 rounds to
        // 0.46.
        if (!double.IsFinite(opacity) || opacity <= 0d)
        {
            return 1d;
        }

        return Math.Round(Math.Clamp(opacity, 0.05d, 1d), 2);
    }

    private static double NormalizeOffset(double offset)
    {
        if (!double.IsFinite(offset))
        {
            return 0d;
        }

        return Math.Round(Math.Clamp(offset, -4000d, 4000d), 1);
    }

    public static List<ClientLinePopupTextElementSnapshot> CreateDefaultElements(double width)
    {
        // Leaves a 40-unit margin on each side, so width 560 gives 480, but never below 200.
        var textWidth = Math.Max(200d, width - 80d);
        return
        [
            new(Guid.NewGuid().ToString("N"), "일반선을 선택하셨습니다", 40d, 48d, textWidth, 26d, true, "#FFFFFF", ClientLinePopupTextAlignments.Center),
            new(Guid.NewGuid().ToString("N"), "일반선은 유료게임 혜택이 적용되지 않아\n리그오브레전드/발로란트 등 유료게임을 이용할 수 없습니다.", 40d, 110d, textWidth, 15d, false, "#D8E2F2", ClientLinePopupTextAlignments.Center),
            new(Guid.NewGuid().ToString("N"), "유료게임비는 발생하지 않습니다.", 40d, 190d, textWidth, 14d, false, "#9FB2C8", ClientLinePopupTextAlignments.Center)
        ];
    }

    public static string NormalizeColor(string? color, string fallback)
    {
        var normalized = (color ?? string.Empty).Trim();
        return HexColorPattern.IsMatch(normalized) ? normalized : fallback;
    }

    private static ClientLinePopupTextElementSnapshot NormalizeElement(
        ClientLinePopupTextElementSnapshot element,
        double designWidth,
        double designHeight)
    {
        // CRLF is replaced before lone CR so a Windows line break becomes one newline, not two;
        // truncation to 500 UTF-16 chars happens after.
        var text = (element.Text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (text.Length > MaxTextLength)
        {
            text = text[..MaxTextLength];
        }

        var fontSize = double.IsFinite(element.FontSize) ? Math.Clamp(element.FontSize, 8d, 96d) : 16d;
        // A non-finite width falls back to 320, or to the design width if that is smaller.
        var width = double.IsFinite(element.Width) ? Math.Clamp(element.Width, 40d, designWidth) : Math.Min(MinHeight, designWidth);
        // Keeps at least 20 units of the element inside the right edge and 12 above the bottom;
        // Max guards against a negative upper bound.
        var x = double.IsFinite(element.X) ? Math.Clamp(element.X, 0d, Math.Max(0d, designWidth - 20d)) : 0d;
        var y = double.IsFinite(element.Y) ? Math.Clamp(element.Y, 0d, Math.Max(0d, designHeight - 12d)) : 0d;

        return new ClientLinePopupTextElementSnapshot(
            string.IsNullOrWhiteSpace(element.ElementId) ? Guid.NewGuid().ToString("N") : element.ElementId.Trim(),
            text,
            Math.Round(x, 1),
            Math.Round(y, 1),
            Math.Round(width, 1),
            Math.Round(fontSize, 1),
            element.IsBold,
            NormalizeColor(element.Color, "#FFFFFF"),
            ClientLinePopupTextAlignments.Normalize(element.Alignment));
    }

    /// <summary>
    /// Zero, negative or non-finite sizes use the fallback; 2000 is clamped to the max, e.g. 1400
    /// for width.
    /// </summary>
    private static double ClampSize(double value, double min, double max, double fallback) =>
        double.IsFinite(value) && value > 0d ? Math.Clamp(value, min, max) : fallback;
}

public sealed record ClientLoginImageUploadRequest(string FileName, string ContentType, string ImageBase64);

public sealed record ClientLoginImageUploadResult(
    string AssetId,
    string FileName,
    string ContentType,
    long ContentLength,
    string ContentHash,
    string UpdatedAtUtc,
    string DownloadPath);
