using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PcCafeMonitorClient;

/// <summary>
/// Decodes the exact image bytes a notice manifest accepted into an image GDI+
/// can draw, without picking up another file on disk.
/// </summary>
internal static class NoticeImageDecoder
{
    /// <summary>
    /// Decodes <paramref name="bytes"/> into a bitmap the caller owns.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The decoded image is copied into a plain premultiplied 32-bit bitmap, so
    /// the form always draws the same pixel format whatever the file held.
    /// </para>
    /// <para>
    /// The caller must dispose the result: it holds an unmanaged bitmap.
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidDataException">
    /// The decoded size disagrees with the accepted size.
    /// </exception>
    public static Bitmap Decode(byte[] bytes, int expectedWidth, int expectedHeight)
    {
        // The stream wraps the accepted bytes read-only, so decoding uses exactly the checked
        // bytes and no path on disk.
        using var source = new MemoryStream(bytes, writable: false);
        using var image = Image.FromStream(source, useEmbeddedColorManagement: false,
                                                    validateImageData: false);

        // The header check already ran on these bytes; this guards the codec
        // settling on a different frame or size than it claimed.
        if (image.Width != expectedWidth || image.Height != expectedHeight)
            throw new InvalidDataException("그림 헤더의 크기가 GDI+ 가 읽은 크기와 다릅니다.");

        // The target is created at the expected size, so a caller always gets the dimensions it
        // asked for.
        var bitmap = new Bitmap(expectedWidth, expectedHeight,
            PixelFormat.Format32bppPArgb);
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            // SourceCopy writes source pixels as they are, including alpha, instead of blending
            // them over the blank bitmap.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.DrawImage(image,
                new Rectangle(0, 0, expectedWidth, expectedHeight),
                0, 0, expectedWidth, expectedHeight, GraphicsUnit.Pixel);
        }
        catch
        {
            // On a failed draw the new bitmap is released before rethrowing, since the caller
            // never receives it to dispose.
            bitmap.Dispose();
            throw;
        }
        return bitmap;
    }
}
