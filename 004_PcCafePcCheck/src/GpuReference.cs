/*
 * Builds a reference image for GPU readback checks and compares read-back RGBA bytes against it.
 * The constructor runs the costly Heavy mixing once per seed and tile cell, caching a 16×16 tile
 * for each of 256 seeds. Pixel then only looks up the tile and applies the cheap
 * position-dependent Stamp. Verify scans sequentially into GpuReadbackErrors.Compare, while
 * VerifyParallel scans 32-row bands and merges each band's totals once.
 */
namespace PcCafePcCheck;

internal sealed class GpuReference
{
    /// <summary>
    /// Seed-major layout: entry (seed * 16 + y) * 16 + x, for seeds 0 to 255.
    /// </summary>
    private readonly (byte Red, byte Green, byte Blue)[] _tile = new (byte, byte, byte)[256 * 256];

    internal int Iterations { get; }

    internal GpuReference(CancellationToken ct)
        : this(512, ct)
    {
    }

    internal GpuReference(int iterations, CancellationToken ct)
    {
        if (iterations < 1 || iterations > 32 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations));
        }

        Iterations = iterations;
        Parallel.For(
            0,
            256,
            new ParallelOptions { CancellationToken = ct },
            seed =>
            {
                for (var y = 0; y < 16; y++)
                {
                    for (var x = 0; x < 16; x++)
                    {
                        _tile[(seed * 16 + y) * 16 + x] = Heavy(x, y, seed, iterations);
                    }
                }
            });
    }

    /// <summary>
    /// Rotates four 8-bit lanes iterations times, feeding one newly mixed byte into the last lane
    /// on each step. Only x and y modulo 16 and seed modulo 256 matter, so Expected with the same
    /// iteration count gives the value Pixel reads from the tile.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) Heavy(int x, int y, int seed, int iterations)
    {
        var red = x & 15;
        var green = y & 15;
        var blue = seed & 255;
        var alpha = (seed + 17) & 255;
        for (var index = 0; index < iterations; index++)
        {
            (red, green, blue, alpha) = (
                green,
                blue,
                alpha,
                (red + green * blue + alpha * 17 + index) & 255);
        }

        return ((byte)red, (byte)green, (byte)blue);
    }

    private static (byte Red, byte Green, byte Blue) Stamp(
        (byte Red, byte Green, byte Blue) value,
        int x,
        int y,
        int seed,
        int layer,
        int width)
    {
        // C# gives ^ lower precedence than * and +, so noise is the linear pixel index XORed with
        // the scaled layer and seed. For x 3, y 1, width 1920, layer 0 and seed 0, noise is 1923
        // (0x783): red is flipped by 0x83, green by 0x07, and blue is left unchanged.
        var noise = unchecked((uint)(y * width + x ^ layer * unchecked((int)0x9E3779B9U) ^ seed * unchecked((int)0x7FEB352DU)));
        return ((byte)(value.Red ^ noise), (byte)(value.Green ^ noise >> 8), (byte)(value.Blue ^ noise >> 16));
    }

    internal static (byte Red, byte Green, byte Blue) Expected(
        int x,
        int y,
        int seed,
        int layer = 0,
        int width = 1920,
        int iterations = 512) =>
        Stamp(Heavy(x, y, seed, iterations), x, y, seed, layer, width);

    /// <summary>
    /// seed must lie in 0 to 255 or the index falls outside _tile; x and y wrap every 16 pixels.
    /// </summary>
    internal (byte Red, byte Green, byte Blue) Pixel(int x, int y, int seed, int layer, int width = 1920) =>
        Stamp(_tile[(seed * 16 + (y & 15)) * 16 + (x & 15)], x, y, seed, layer, width);

    internal void Verify(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int seed,
        int layer,
        GpuReadbackErrors errors,
        CancellationToken ct)
    {
        // Each pixel is 4 bytes; checked makes an overflowing size throw OverflowException instead
        // of wrapping.
        if (pixels.Length != checked(width * height * 4))
        {
            throw new ArgumentException("GPU 읽기 결과 크기가 다릅니다.");
        }

        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                errors.Compare(
                    pixels.Slice((y * width + x) * 4, 4),
                    Pixel(x, y, seed, layer, width),
                    x,
                    y,
                    layer);
            }
        }
    }

    internal void VerifyParallel(
        byte[] pixels,
        int width,
        int height,
        int seed,
        int layer,
        GpuReadbackErrors errors,
        CancellationToken ct)
    {
        if (pixels.Length != checked(width * height * 4))
        {
            throw new ArgumentException("GPU 읽기 결과 크기가 다릅니다.");
        }

        // Takes byte[] because a span cannot be captured by the lambda. (height + 31) / 32 rounds
        // up, so height 1080 gives 34 bands, the last covering rows 1056 to 1079. Cancellation is
        // seen only between bands.
        Parallel.For(
            0,
            (height + 31) / 32,
            new ParallelOptions { CancellationToken = ct },
            part =>
            {
                long count = 0, scanned = 0;
                var firstRow = int.MaxValue;
                string? first = null;
                for (var y = part * 32; y < Math.Min(height, (part + 1) * 32); y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var expected = Pixel(x, y, seed, layer, width);
                        var pixel = pixels.AsSpan((y * width + x) * 4, 4);
                        scanned++;
                        if (GpuProbe.PixelMatches(pixel, expected))
                        {
                            continue;
                        }

                        // A band's first mismatch is its earliest in row-major order, and Merge
                        // keeps the lowest row across bands, so the kept description is the
                        // earliest mismatch in the whole buffer.
                        if (count++ == 0)
                        {
                            firstRow = y;
                            first = GpuReadbackErrors.Describe(pixel, expected, x, y, layer);
                        }
                    }
                }

                errors.Merge(count, scanned, firstRow, first);
            });
    }
}
