/*
 * Holds the image notice sync timing: randomized startup and trigger delays, a jittered period, a
 * backoff ladder, a not-ready delay and a download timeout.
 */
using System;

namespace PcCafeMonitorAgent;

internal sealed class ImageNoticeSyncTiming
{
    /// <summary>
    /// With the defaults the factor is 0.8 up to but not including 1.2, so the period falls between
    /// 8 and 12 minutes.
    /// </summary>
    public TimeSpan NextPeriod() =>
        Period * (1 + ((Random.Shared.NextDouble() * 2 - 1) * PeriodJitter));

    public Func<TimeSpan> StartupDelay { get; init; } =
        () => TimeSpan.FromSeconds(Random.Shared.Next(5, 31));
    public Func<TimeSpan> TriggerDelay { get; init; } =
        () => TimeSpan.FromSeconds(Random.Shared.Next(0, 21));
    public TimeSpan Period { get; init; } = TimeSpan.FromMinutes(10);
    public double PeriodJitter { get; init; } = 0.2;
    public TimeSpan[] Backoff { get; init; } =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
    };
    public TimeSpan NotReadyDelay { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan DownloadTimeout { get; init; } = TimeSpan.FromMinutes(4);
}
