/*
 * Counts how many checks each worker ran in each mode. Interlocked writes and reads let worker
 * threads record while a reporting thread reads.
 */
namespace PcCafePcCheck;

/// <summary>Thread-safe record of which workers verified which algorithms.</summary>
internal sealed class CpuCoverage
{
    public CpuCoverage(int workers, int modes)
    {
        this.workers = workers;
        this.modes = modes;
        _counts = new long[this.workers, modes];
    }

    internal void Record(int worker, int mode) =>
        Interlocked.Increment(ref _counts[worker, mode]);

    /// <summary>
    /// A worker counts only once every mode has at least one record.
    /// </summary>
    internal int CompletedWorkers => Enumerable.Range(0, workers).Count(worker =>
        Enumerable.Range(0, modes).All(mode =>
            Interlocked.Read(ref _counts[worker, mode]) > 0));

    /// <summary>
    /// Sums each mode across all workers, in mode-index order.
    /// </summary>
    internal long[] Totals() => Enumerable.Range(0, modes).Select(mode =>
        Enumerable.Range(0, workers).Sum(worker =>
            Interlocked.Read(ref _counts[worker, mode]))).ToArray();

    private int workers;
    private int modes;
    private readonly long[,] _counts;
}
