namespace PcCafeMonitorAgent;

/// <summary>
/// Single-flight UI sample that never waits on network or WMI. A slow probe
/// keeps the last completed value rather than blocking render or leaving an
/// uncounted mutation in flight.
/// </summary>
internal sealed class BackgroundSample<T>
    where T : class
{
    private readonly object _gate = new();
    private T? _value;
    private DateTime _completedAtUtc = DateTime.MinValue;
    private bool _running;

    public T? Read(Func<T?> collect, TimeSpan interval)
    {
        lock (_gate)
        {
            // At most one collection runs at a time. A new one starts only after the interval has
            // passed since the last completion, and callers get the previous value at once.
            if (!_running && DateTime.UtcNow - _completedAtUtc >= interval)
            {
                _running = true;
                _ = Task.Run(() =>
                {
                    T? value = null;
                    try { value = collect(); }
                    catch { }
                    finally
                    {
                        lock (_gate)
                        {
                            // A null or failed result keeps the old value. The completion time
                            // still advances, so failures are retried only after the interval.
                            if (value is not null) _value = value;
                            _completedAtUtc = DateTime.UtcNow;
                            _running = false;
                        }
                    }
                });
            }
            return _value;
        }
    }
}
