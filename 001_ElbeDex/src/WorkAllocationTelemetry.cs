/*
 * Counts, times and measures memory allocation for each kind of measured work, with one counter
 * set per MeasuredWork value. Measure opens a Scope that counts the work as active until it is
 * disposed. Disposal then adds the elapsed Stopwatch ticks, the allocated bytes and a completion.
 * Snapshot reads every counter without locking.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ElbeDex;

public sealed record WorkAllocationSnapshot(
    string Operation, long Completed, long ElapsedTicks, long AllocatedBytes,
    long InputCharacters, long Active, long ThreadMismatches);

public static class WorkAllocationTelemetry
{
    private sealed class Counter
    {
        public long Completed, Elapsed, Allocated, Characters, Active, Mismatches;
    }

    /// <summary>
    /// Counters are indexed by (int)op, so MeasuredWork values must run from 0 to count minus 1.
    /// </summary>
    private static readonly Counter[] Counters =
        Enum.GetValues<MeasuredWork>().Select(_ => new Counter()).ToArray();

    /// <summary>
    /// Elapsed totals are in Stopwatch ticks; for example, 20,000,000 ticks at a frequency of
    /// 10,000,000 is 2 seconds.
    /// </summary>
    public static long TimestampFrequency => Stopwatch.Frequency;

    public static Scope Measure(MeasuredWork operation) => new(operation);

    /// <summary>
    /// Each field is read atomically on its own, so one snapshot can mix values from before and
    /// after a concurrent Dispose.
    /// </summary>
    public static IReadOnlyList<WorkAllocationSnapshot> Snapshot() =>
        Enum.GetValues<MeasuredWork>().Select(op => {
            var counter = Counters[(int)op];
            return new WorkAllocationSnapshot(
                op.ToString(), Interlocked.Read(ref counter.Completed),
                Interlocked.Read(ref counter.Elapsed), Interlocked.Read(ref counter.Allocated),
                Interlocked.Read(ref counter.Characters), Interlocked.Read(ref counter.Active),
                Interlocked.Read(ref counter.Mismatches));
        }).ToArray();

    public struct Scope : IDisposable
    {
        private readonly MeasuredWork _operation;
        private readonly long _start, _allocated;
        private readonly int _thread;
        private bool _disposed;

        internal Scope(MeasuredWork operation)
        {
            _operation = operation;
            _thread = Environment.CurrentManagedThreadId;
            _start = Stopwatch.GetTimestamp();
            _allocated = GC.GetAllocatedBytesForCurrentThread();
            _disposed = false;
            Interlocked.Increment(ref Counters[(int)operation].Active);
        }

        public void AddInputCharacters(long value)
        {
            // A default Scope has _thread 0 and is ignored here and in Dispose.
            if (_thread == 0 || _disposed || value <= 0)
                return;
            Interlocked.Add(ref Counters[(int)_operation].Characters, value);
        }

        public void Dispose()
        {
            if (_disposed || _thread == 0)
                return;
            _disposed = true;
            var counter = Counters[(int)_operation];
            // The per-thread allocation count only makes sense on the starting thread. If the
            // scope ends on another thread, it records a mismatch and adds no bytes. Math.Max
            // keeps the added amount from going below zero.
            if (_thread == Environment.CurrentManagedThreadId)
                Interlocked.Add(ref counter.Allocated, Math.Max(0L, GC.GetAllocatedBytesForCurrentThread() - _allocated));
            else
                Interlocked.Increment(ref counter.Mismatches);
            Interlocked.Add(ref counter.Elapsed, Stopwatch.GetTimestamp() - _start);
            Interlocked.Increment(ref counter.Completed);
            Interlocked.Decrement(ref counter.Active);
        }
    }
}
