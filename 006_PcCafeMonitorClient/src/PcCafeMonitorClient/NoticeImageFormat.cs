using System.Buffers.Binary;
using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>
/// Identifies a notice image by its own bytes and reads its dimensions straight out
/// of those bytes. No codec is involved, so a "JPEG" holding a GIF is simply not one.
///
/// Every limit is held here, before a byte reaches the codec: a picture larger than
/// the limits never gets decoded, because decoding is where a small input turns into
/// an enormous allocation.
/// </summary>
internal static class NoticeImageFormat
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// What a file's own bytes say it is, ignoring the claim the file name makes.
    /// The caller compares the result with the kind the extension promises.
    /// </summary>
    public static NoticeImageKind Detect(ReadOnlySpan<byte> data)
    {
        // The full eight-byte PNG signature must match; a shorter file is never taken for a PNG.
        if (data.Length >= PngSignature.Length && data[..PngSignature.Length].SequenceEqual(PngSignature))
            return NoticeImageKind.Png;

        // FF D8 starts a JPEG, and the next byte must begin a marker.
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return NoticeImageKind.Jpeg;

        return NoticeImageKind.Unknown;
    }

    /// <summary>
    /// The kind a file name's extension promises: PNG for .png, JPEG otherwise, and
    /// <see cref="NoticeImageKind.Unknown"/> for a name the notice rules reject.
    /// </summary>
    public static NoticeImageKind ExpectedKind(string fileName)
    {
        if (!ImageNoticeFileNames.IsValid(fileName)) return NoticeImageKind.Unknown;
        // Extensions are compared case-sensitively, so ".PNG" does not select PNG; the name rules
        // decide whether such a name gets this far.
        return fileName.EndsWith(".png", StringComparison.Ordinal)
            ? NoticeImageKind.Png
            : NoticeImageKind.Jpeg;
    }

    /// <summary>
    /// Reads width and height from a file's own headers. Never touches a codec.
    /// </summary>
    /// <remarks>
    /// Refuses (stays false) if the bytes are not a supported image or a header is
    /// truncated. A false here means "do not decode", which is the safe answer.
    /// </remarks>
    public static bool TryReadSize(ReadOnlySpan<byte> data, out NoticeImageKind kind,
        out int width, out int height)
    {
        kind = Detect(data);
        width = 0;
        height = 0;
        // Unknown gives false with width and height left at 0.
        return kind switch
        {
            NoticeImageKind.Jpeg => TryReadJpeg(data, out width, out height),
            NoticeImageKind.Png => TryReadPng(data, out width, out height),
            _ => false,
        };
    }

    /// <summary>
    /// Whether a size stays within this program's limits: no side wider than 8192,
    /// an area not above 40,000,000 pixels, and both dimensions at least 1.
    /// </summary>
    public static bool IsWithinViewerLimits(int width, int height) =>
        width >= 1
        && height >= 1
        && width <= ImageNoticeLimits.MaxViewerDimension
        && height <= ImageNoticeLimits.MaxViewerDimension
        && (long)width * height <= ImageNoticeLimits.MaxViewerPixels;

    /// <summary>
    /// Reads the same size fields the codec would. A width or height past a signed
    /// 32-bit value is rejected: it cannot describe a real screen and it is exactly
    /// what a lying header looks like.
    /// </summary>
    private static bool TryReadPng(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        // IHDR must be first: its 4-byte length, its type, then two dimensions.
        if (data.Length < 24 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            return false;

        uint w = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
        uint h = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
        // Zero or values above int.MaxValue are refused before the cast to int, so the cast cannot
        // turn a value negative.
        if (w == 0u || h == 0u || w > int.MaxValue || h > int.MaxValue)
            return false;

        width = (int)w;
        height = (int)h;
        return true;
    }

    /// <summary>
    /// Walks JPEG markers from the start to the first start-of-frame and reads its
    /// dimensions. A marker segment's own length is bounds-checked before anything
    /// past it is read.
    /// </summary>
    private static bool TryReadJpeg(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        var position = 2; // past the FFD8 signature

        // Each pass needs at least an 0xFF and a marker byte ahead, or the walk stops with false.
        while (position + 3 < data.Length)
        {
            // Skip fill bytes between segments.
            if (data[position] != 0xFF)
                return false;
            while (position < data.Length && data[position] == 0xFF)
                position++;
            if (position >= data.Length)
                return false;

            var marker = data[position++];

            // These carry no segment length: restart markers, start-of-image,
            // TEM and a stuffed zero are complete on their own.
            if (marker is >= 0xD0 and <= 0xD8 or <= 0x01)
                continue;
            // End of image before any frame header: nothing to size.
            if (marker == 0xD9)
                return false;

            // Both length bytes must be in range before they are read.
            if (position + 2 > data.Length)
                return false;
            // The length is big-endian and counts its own two bytes, so position + length lands on
            // the next marker.
            var length = (data[position] << 8) | data[position + 1];
            // A segment covers its own two-byte length; anything smaller would mean
            // length 0 and mis-walk straight back into that length's own bytes.
            if (length < 2)
                return false;

            // Start-of-frame markers carry the dimensions. C4/C8/CC are reserved inside
            // the same range and are not frame headers. These all sit below 0xD8, so
            // none of them is one of the marker-only cases walked past above.
            var isFrame = marker is >= 0xC0 and <= 0xCF
                and not 0xC4 and not 0xC8 and not 0xCC;
            if (isFrame)
            {
                // Precision byte, then two 16-bit dimensions, after the 2-byte length.
                if (length < 8 || position + 7 > data.Length)
                    return false;
                height = (data[position + 3] << 8) | data[position + 4];
                width = (data[position + 5] << 8) | data[position + 6];
                // A zero dimension, which JPEG uses when the height is given later, is refused
                // because no size is known yet.
                return width > 0 && height > 0;
            }

            // Start of scan before any frame header: nothing to size.
            if (marker == 0xDA)
                return false;

            // Jump to the next segment.
            position += length;
        }

        return false;
    }
}
