using System.Drawing;
using System.Globalization;

namespace PcCafeMonitorClient;

/// <summary>
/// Geometry for the viewer: fitting one picture into the primary screen, and the one
/// translucent line that tells the visitor how to advance.
/// </summary>
internal static class NoticeLayout
{
    /// <summary>The on-screen guidance.</summary>
    public const string HowToAdvance = "이미지를 클릭하면";

    /// <summary>
    /// Scales an image to the largest size that fits in a box, keeping the aspect
    /// ratio, and centers it.
    /// </summary>
    public static Rectangle Fit(int imageWidth, int imageHeight, int boxWidth, int boxHeight)
    {
        // Any zero or negative size gives an empty rectangle rather than dividing by zero.
        if (imageWidth <= 0 || imageHeight <= 0 || boxWidth <= 0 || boxHeight <= 0)
            return Rectangle.Empty;

        // The smaller ratio keeps the image inside the box: 4000x1000 into 1920x1080 scales by
        // 0.48 to 1920x480, placed at y 300.
        var scale = Math.Min((double)boxWidth / imageWidth, (double)boxHeight / imageHeight);
        // Rounding can overshoot the box by a pixel, and a very thin image could round to zero;
        // the clamp keeps each side between 1 and the box.
        var width = Math.Clamp((int)Math.Round(imageWidth * scale), 1, boxWidth);
        var height = Math.Clamp((int)Math.Round(imageHeight * scale), 1, boxHeight);
        return new Rectangle((boxWidth - width) / 2, (boxHeight - height) / 2, width, height);
    }

    /// <summary>
    /// What the drawn hint shows next to the progress count.
    /// </summary>
    public static string HintText(int position, int count)
    {
        // A single image shows no progress count, only that a click closes it.
        if (count <= 1) return HowToAdvance + " 닫힙니다";
        var progress = position.ToString(CultureInfo.InvariantCulture)
                       + " / " + count.ToString(CultureInfo.InvariantCulture);
        // The last image says a click closes the notice; every earlier one says a click goes on to
        // the next.
        return position < count
            ? progress + " · " + HowToAdvance + " 다음"
            : progress + " · " + HowToAdvance + " 닫힙니다";
    }
}
