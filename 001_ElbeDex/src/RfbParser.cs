/*
 * Reads protocol data from a stream into one 64 KiB buffer and hands it out as single bytes,
 * fixed-length blocks and big-endian integers, while the records hold parsed handshake data,
 * rectangle headers and client messages. _offset and _count mark the unread part of the buffer,
 * and every read refills it only once that part is empty. CopyToAsync and CopyByteAsync consume
 * bytes like the other reads but also append them to a MemoryStream, so a caller can keep the raw
 * bytes it has parsed.
 */
namespace ElbeDex;

internal sealed record RfbServerInit(
    ushort Width,
    ushort Height,
    byte[] PixelFormat,
    byte[] Name,
    RfbTightCapabilities? Tight = null);

internal readonly record struct RfbRectHeader(
    ushort X,
    ushort Y,
    ushort Width,
    ushort Height,
    int Encoding);

internal sealed record RfbClientMessage(
    byte Type,
    byte[] Bytes,
    uint ExtensionCode = 0);

internal sealed class RfbInput
{
    private readonly Stream _stream;
    /// <summary>
    /// _offset is the index of the next unread byte and _count is how many unread bytes follow it.
    /// </summary>
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _offset;
    private int _count;

    public RfbInput(Stream stream) => _stream = stream;

    public async ValueTask<byte> ReadByteAsync(CancellationToken cancellationToken)
    {
        // FillAsync either leaves _count above zero or throws, so the decrement below cannot go
        // negative.
        if (_count == 0) await FillAsync(cancellationToken).ConfigureAwait(false);
        --_count;
        return _buffer[_offset++];
    }

    public async ValueTask ReadExactlyAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        while (!destination.IsEmpty)
        {
            if (_count == 0) await FillAsync(cancellationToken).ConfigureAwait(false);
            // Takes only what is buffered and loops for the rest: with 10 bytes buffered and 25
            // wanted, it copies 10, refills, then copies 15.
            var step = Math.Min(_count, destination.Length);
            _buffer.AsMemory(_offset, step).CopyTo(destination);
            _offset += step;
            _count -= step;
            destination = destination[step..];
        }
    }

    public async ValueTask<byte[]> ReadBytesAsync(int count, CancellationToken cancellationToken)
    {
        var bytes = new byte[count];
        await ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return bytes;
    }

    public async ValueTask CopyToAsync(MemoryStream sink, long count, CancellationToken cancellationToken)
    {
        while (count > 0)
        {
            if (_count == 0) await FillAsync(cancellationToken).ConfigureAwait(false);
            // The cast cannot overflow because the minimum is at most _count, which is an int.
            var step = (int)Math.Min(_count, count);
            sink.Write(_buffer, _offset, step);
            _offset += step;
            _count -= step;
            count -= step;
        }
    }

    public async ValueTask<byte> CopyByteAsync(MemoryStream sink, CancellationToken cancellationToken)
    {
        var value = await ReadByteAsync(cancellationToken).ConfigureAwait(false);
        sink.WriteByte(value);
        return value;
    }

    public async ValueTask<ushort> ReadUInt16Async(CancellationToken cancellationToken) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(await ReadBytesAsync(2, cancellationToken).ConfigureAwait(false));

    public async ValueTask<uint> ReadUInt32Async(CancellationToken cancellationToken) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(await ReadBytesAsync(4, cancellationToken).ConfigureAwait(false));

    private async ValueTask FillAsync(CancellationToken cancellationToken)
    {
        // Each refill reads into the start of the buffer. A read that returns zero at end of
        // stream raises EndOfStreamException.
        _offset = 0;
        _count = await _stream.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
        if (_count <= 0)
        {
            // Keeping _count at zero makes the next call try to refill instead of reading stale
            // bytes.
            _count = 0;
            throw new EndOfStreamException();
        }
    }
}
