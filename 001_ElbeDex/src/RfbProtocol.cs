/*
 * Describes RFB pixel formats and Tight capability lists, and defines the exceptions raised for
 * malformed protocol data or failed VNC authentication. Pixel formats are parsed from the 16-byte
 * wire block. Each capability pairs a 32-bit code with its 16-byte raw form, so lookups can go by
 * code alone.
 */
using System.Buffers.Binary;
using System.Text;

namespace ElbeDex;

internal sealed class RfbProtocolException : Exception
{
    public RfbProtocolException(string message) : base(message) { }
}

internal sealed class VncAuthenticationException : Exception
{
    public VncAuthenticationException(string message) : base(message) { }
}

internal sealed record RfbPixelFormat(
    byte BitsPerPixel,
    byte Depth,
    bool BigEndian,
    bool TrueColour,
    ushort RedMax,
    ushort GreenMax,
    ushort BlueMax)
{
    public int BytesPerPixel => BitsPerPixel / 8;

    /// <summary>
    /// Tight sends 32-bit, depth-24 pixels with 255 channel maxima as 3 bytes. For example,
    /// 32/24/255/255/255 gives 3, while 32/32/255/255/255 falls back to BytesPerPixel, which is 4.
    /// </summary>
    public int TightPixelBytes =>
        BitsPerPixel == 32 && Depth == 24 && RedMax == 255 && GreenMax == 255 && BlueMax == 255
            ? 3
            : BytesPerPixel;

    public static RfbPixelFormat Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16)
        {
            throw new RfbProtocolException("픽셀 형식이 짧습니다.");
        }

        var bitsPerPixel = bytes[0];
        if (bitsPerPixel is not (8 or 16 or 32))
        {
            throw new RfbProtocolException("지원하지 않는 픽셀 크기입니다: " + bitsPerPixel);
        }

        // Only the first 10 bytes are read: the colour maxima are big-endian at offsets 4, 6 and
        // 8, and the bytes after them are ignored.
        return new RfbPixelFormat(
            bitsPerPixel,
            bytes[1],
            bytes[2] != 0,
            bytes[3] != 0,
            BinaryPrimitives.ReadUInt16BigEndian(bytes[4..]),
            BinaryPrimitives.ReadUInt16BigEndian(bytes[6..]),
            BinaryPrimitives.ReadUInt16BigEndian(bytes[8..]));
    }
}

internal sealed record RfbCapability(uint Code, byte[] Raw)
{
    public static RfbCapability Create(uint code, string vendor, string name)
    {
        var raw = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(raw, code);
        // The raw layout is the code, then a 4-byte vendor, then an 8-byte name. The vendor needs
        // at least 4 and the name at least 8 ASCII characters or AsSpan throws, and longer strings
        // are cut.
        Encoding.ASCII.GetBytes(vendor).AsSpan(0, 4).CopyTo(raw.AsSpan(4));
        Encoding.ASCII.GetBytes(name).AsSpan(0, 8).CopyTo(raw.AsSpan(8));
        return new RfbCapability(code, raw);
    }
}

internal sealed record RfbTightCapabilities(
    IReadOnlyList<RfbCapability> ServerMessages,
    IReadOnlyList<RfbCapability> ClientMessages,
    IReadOnlyList<RfbCapability> Encodings)
{
    public static readonly RfbTightCapabilities Empty = new(
        Array.Empty<RfbCapability>(),
        Array.Empty<RfbCapability>(),
        Array.Empty<RfbCapability>());

    public bool HasClientMessage(uint code) => ClientMessages.Any(c => c.Code == code);
    public bool HasServerMessage(uint code) => ServerMessages.Any(c => c.Code == code);
}
