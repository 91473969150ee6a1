using System.Numerics;

namespace PcCafePcCheck;

internal sealed partial class FftStress
{
    /// <summary>
    /// The round trip matches when every value is finite and within 1e-9 of the original; the
    /// inputs lie in [-0.5, 0.5], where rounding leaves errors near 1e-15.
    /// </summary>
    internal static bool Matches(Complex[] expected, Complex[] actual)
    {
        if (expected.Length != actual.Length) return false;
        for (var i = 0; i < expected.Length; i++)
        {
            var difference = actual[i] - expected[i];
            if (!double.IsFinite(actual[i].Real) || !double.IsFinite(actual[i].Imaginary)
                || Math.Abs(difference.Real) > 1e-9 || Math.Abs(difference.Imaginary) > 1e-9)
                return false;
        }
        return true;
    }
}
