/*
 * Tallies GPU readback pixels and mismatches, and keeps a text description of one failing pixel.
 * Compare counts one pixel at a time without locking. Merge adds a worker's totals under _gate and
 * keeps the description whose row is lowest.
 */
namespace PcCafePcCheck;

internal sealed class GpuReadbackErrors
{
    private readonly object _gate = new();
    private int _firstRow = int.MaxValue;
    internal long Count;
    internal long Pixels;
    internal string? First;

    internal void Compare(
        ReadOnlySpan<byte> pixel,
        (byte Red, byte Green, byte Blue) expected,
        int x,
        int y,
        int layer)
    {
        Pixels++;
        if (GpuProbe.PixelMatches(pixel, expected))
        {
            return;
        }

        Count++;
        First ??= Describe(pixel, expected, x, y, layer);
    }

    internal static string Describe(
        ReadOnlySpan<byte> pixel,
        (byte Red, byte Green, byte Blue) expected,
        int x,
        int y,
        int layer) =>
        $"버퍼 {layer + 1} ({x},{y}) 기대 {expected.Red:X2}{expected.Green:X2}{expected.Blue:X2}FF / 실제 {Convert.ToHexString(pixel)}";

    internal void Merge(long count, long pixels, int firstRow, string? first)
    {
        lock (_gate)
        {
            Count += count;
            Pixels += pixels;
            // A description set by Compare leaves _firstRow at int.MaxValue, so any later merged
            // description replaces it.
            if (first is not null && (First is null || firstRow < _firstRow))
            {
                First = first;
                _firstRow = firstRow;
            }
        }
    }
}
