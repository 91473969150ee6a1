/*
 * Generates and checks memory test patterns over spans of 32-bit words. Expected derives each
 * word's value from the pattern, the word's global index and a cycle number. Fill writes a
 * pattern, and Verify and VerifyMoved recompute it instead of keeping a copy. Mismatches go to a
 * MemoryErrors, which keeps the count, the verified bytes and the first failing byte offset with
 * its values; separate instances are combined with Merge.
 */
using System.Runtime.CompilerServices;

namespace PcCafePcCheck;

/// <summary>The patterns in the order of MemoryPatterns.Names.</summary>
internal enum MemoryPattern
{
    Address,
    MovingInversion,
    Checkerboard,
    Random,
    WalkingBits,
    Move
}

internal static class MemoryPatterns
{
    /// <summary>
    /// Indexed by the MemoryPattern values, which Expected matches as the raw numbers 0 to 5.
    /// </summary>
    internal static readonly string[] Names =
    [
        "주소 패턴",
        "이동 반전 0 / 1",
        "체커보드 AA / 55",
        "의사 난수",
        "워킹 1 / 0 · 32비트",
        "블록 이동"
    ];

    /// <summary>
    /// Pattern 4 puts its single bit at (folded + cycle) &amp; 31, so 32 consecutive cycles move
    /// each word's bit through all 32 positions.
    /// </summary>
    internal static int Sweeps(int pattern) => pattern == (int)MemoryPattern.WalkingBits ? 32 : 1;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static uint Expected(int pattern, ulong word, uint cycle)
    {
        // Folds the 64-bit word index by XORing its halves; for example, 0x1_00000002 gives 3.
        var folded = (uint)word ^ (uint)(word >>> 32);
        return pattern switch
        {
            0 => folded * 0x9E3779B9U,
            1 => 0,
            2 => (folded & 1) == 0 ? 0xAAAAAAAAU : 0x55555555U,
            3 => Mix(folded + cycle * 0x6D2B79F5U),
            4 => 1U << (int)((folded + cycle) & 31),
            5 => Mix(folded + cycle * 0x9E3779B9U),
            _ => UnknownPattern(pattern)
        };
    }

    private static uint UnknownPattern(int pattern) =>
        throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352DU;
        value ^= value >> 15;
        value *= 0x846CA68BU;
        return value ^ (value >> 16);
    }

    internal static void Fill(Span<uint> memory, ulong firstWord, int pattern, uint cycle, CancellationToken ct)
    {
        for (var index = 0; index < memory.Length; index++)
        {
            // Cancellation is checked only once every 16384 words.
            if ((index & 0x3FFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            memory[index] = Expected(pattern, firstWord + (uint)index, cycle);
        }
    }

    internal static void Verify(
        Span<uint> memory,
        ulong firstWord,
        int pattern,
        uint cycle,
        bool inverted,
        bool rewrite,
        bool reverse,
        MemoryErrors errors,
        CancellationToken ct)
    {
        var index = reverse ? memory.Length - 1 : 0;
        var end = reverse ? -1 : memory.Length;
        var step = reverse ? -1 : 1;
        var checkedWords = 0L;
        try
        {
            while (index != end)
            {
                if ((index & 0x3FFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                var expected = Expected(pattern, firstWord + (uint)index, cycle);
                if (inverted)
                {
                    expected = ~expected;
                }

                var actual = memory[index];
                checkedWords++;
                if (actual != expected)
                {
                    errors.Record((firstWord + (uint)index) * 4UL, expected, actual);
                }

                // With rewrite, the complement of this pass's expected value is stored regardless
                // of what was read, so the next pass checks with inverted flipped. For example,
                // Fill of pattern 1 writes 0; a pass with inverted false leaves 0xFFFFFFFF, and a
                // pass with inverted true expects 0xFFFFFFFF and writes 0 back.
                if (rewrite)
                {
                    memory[index] = ~expected;
                }

                index += step;
            }
        }
        finally
        {
            // Runs even when cancellation stops the scan, counting only the words actually
            // compared.
            errors.VerifiedBytes += checkedWords * 4L;
        }
    }

    /// <summary>
    /// Overlapping block move: the words slide down by shift and the first shift words wrap to the
    /// end, so afterwards word i holds what word (i + shift) % Length held, as VerifyMoved expects.
    /// </summary>
    internal static void Move(Span<uint> memory, int shift, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A zero-length span makes % throw DivideByZeroException. Worked case: length 5 and shift
        // 2 turn a b c d e into c d e a b.
        shift %= memory.Length;
        // The head is copied out first because the next copy overwrites it.
        var head = memory.Slice(0, shift).ToArray();
        memory.Slice(shift).CopyTo(memory);
        head.CopyTo(memory.Slice(memory.Length - shift));
    }

    internal static void VerifyMoved(
        Span<uint> memory,
        ulong firstWord,
        uint cycle,
        int shift,
        MemoryErrors errors,
        CancellationToken ct)
    {
        var checkedWords = 0L;
        try
        {
            for (var index = 0; index < memory.Length; index++)
            {
                if ((index & 0x3FFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                var expected = Expected((int)MemoryPattern.Move, firstWord + (uint)((index + shift) % memory.Length), cycle);
                var actual = memory[index];
                checkedWords++;
                if (actual != expected)
                {
                    // The reported offset is where the word sits now, not where its value came
                    // from.
                    errors.Record((firstWord + (uint)index) * 4UL, expected, actual);
                }
            }
        }
        finally
        {
            errors.VerifiedBytes += checkedWords * 4L;
        }
    }
}

internal sealed class MemoryErrors
{
    internal long Count;
    internal long VerifiedBytes;
    internal ulong FirstByte;
    internal uint Expected;
    internal uint Actual;

    internal void Record(ulong offset, uint expected, uint actual)
    {
        // Only the first mismatch's offset and values are kept; later mismatches just add to
        // Count.
        if (Count++ == 0)
        {
            FirstByte = offset;
            Expected = expected;
            Actual = actual;
        }
    }

    internal void Merge(MemoryErrors other)
    {
        // This instance's first mismatch wins when it has one, so the order of Merge calls decides
        // which mismatch is reported.
        if (Count == 0 && other.Count > 0)
        {
            FirstByte = other.FirstByte;
            Expected = other.Expected;
            Actual = other.Actual;
        }

        Count += other.Count;
        VerifiedBytes += other.VerifiedBytes;
    }
}
