/*
 * Exercises floating-point math with a 4096-point complex FFT. The constructor builds fixed
 * pseudo-random input once. Each Run copies that input, transforms it forward, checks the energy,
 * transforms it back and compares the result with the input. Transform is an in-place iterative
 * radix-2 FFT that can also be used on its own.
 */
using System.Numerics;

namespace PcCafePcCheck;

/// <summary>Forward/inverse FFT round trip over fixed input, checked for energy
/// conservation after the forward transform and against the original after the inverse.</summary>
internal sealed partial class FftStress
{
    private readonly Complex[] _original = new Complex[4096];
    private readonly Complex[] _buffer = new Complex[4096];
    private readonly double _energy;

    internal FftStress()
    {
        var seed = 0x9E3779B9U;
        for (var i = 0; i < _original.Length; i++)
        {
            seed = seed * 1664525U + 1013904223U;
            // The low 16 bits give the real part and the high 16 bits the imaginary part, each in
            // [-0.5, 0.5).
            _original[i] = new(
                (seed & 0xFFFF) / 65536.0 - 0.5,
                (seed >> 16) / 65536.0 - 0.5);
            _energy += _original[i].Real * _original[i].Real
                + _original[i].Imaginary * _original[i].Imaginary;
        }
    }

    internal bool Run(CancellationToken ct)
    {
        _original.CopyTo(_buffer, 0);
        Transform(_buffer, false, ct);
        double energy = 0;
        foreach (var value in _buffer)
            energy += value.Real * value.Real + value.Imaginary * value.Imaginary;
        // The forward transform is unscaled, so total energy grows by the length. Dividing by 4096
        // must give back the input energy within a relative 1e-9.
        if (!double.IsFinite(energy) || Math.Abs(energy / _buffer.Length - _energy) > _energy * 1e-9)
            return false;
        Transform(_buffer, true, ct);
        return Matches(_original, _buffer);
    }

    internal static void Transform(Complex[] values, bool inverse, CancellationToken ct)
    {
        var count = values.Length;
        // count & (count - 1) is zero only for powers of two: 4096 passes and 12 is rejected;
        // counts below 2 are rejected as well.
        if (count < 2 || (count & (count - 1)) != 0)
            throw new ArgumentException("FFT 크기는 2의 거듭제곱이어야 합니다.");
        // Reorders the values into bit-reversed index order. j holds i with its bits reversed and
        // is advanced by adding one from the top bit down.
        for (int i = 1, j = 0; i < count; i++)
        {
            int bit = count >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) (values[i], values[j]) = (values[j], values[i]);
        }
        for (var length = 2; length <= count; length <<= 1)
        {
            ct.ThrowIfCancellationRequested();
            var angle = (inverse ? 2 : -2) * Math.PI / length;
            var step = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (var start = 0; start < count; start += length)
            {
                var twiddle = Complex.One;
                for (var offset = 0; offset < length / 2; offset++)
                {
                    var even = values[start + offset];
                    var odd = values[start + offset + length / 2] * twiddle;
                    values[start + offset] = even + odd;
                    values[start + offset + length / 2] = even - odd;
                    twiddle *= step;
                }
            }
        }
        if (!inverse) return;
        // Only the inverse divides by the length, which lets the round trip return the original
        // input.
        for (var i = 0; i < count; i++) values[i] /= count;
    }
}
