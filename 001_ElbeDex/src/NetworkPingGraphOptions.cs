/*
 * Immutable records carry ping target registrations, the counts removed by a prune, and a host's
 * ping history with a success flag and message, while a static list supplies the time spans a ping
 * graph can cover.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record NetworkPingTargetSnapshot(
    string TargetHost,
    string WidgetId,
    string RegisteredAtUtc,
    string LastRequestedAtUtc,
    string LastCollectedAtUtc = "");

public sealed record NetworkPingPruneResult(
    int RemovedHistoryCount,
    int RemovedOverflowCount,
    int RemovedTargetCount);

public sealed record NetworkPingHistorySnapshot(
    bool Success,
    string Message,
    string TargetHost,
    IReadOnlyList<NetworkPingHistoryEntry> Entries,
    string GeneratedAtUtc);

public sealed record NetworkPingGraphRangeOption(string Label, TimeSpan Duration)
{
    /// <summary>
    /// Returning only the label makes list controls and string formatting show the display text
    /// instead of the record's default member listing.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

public static class NetworkPingGraphRanges
{
    /// <summary>
    /// Entries run in ascending duration, from one hour to seven days.
    /// </summary>
    public static IReadOnlyList<NetworkPingGraphRangeOption> Options { get; } =
    [
        new("1시간", TimeSpan.FromHours(1)),
        new("3시간", TimeSpan.FromHours(3)),
        new("6시간", TimeSpan.FromHours(6)),
        new("9시간", TimeSpan.FromHours(9)),
        new("12시간", TimeSpan.FromHours(12)),
        new("1일", TimeSpan.FromDays(1)),
        new("3일", TimeSpan.FromDays(3)),
        new("7일", TimeSpan.FromDays(7))
    ];
}
