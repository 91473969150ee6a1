using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record CustomerStoreView(
    string StoreId,
    string StoreName,
    string MemberDisplayName,
    long? RemainingSeconds,
    bool InUse,
    string ObservedAtUtc,
    string Status,
    string Message);

public sealed record CustomerStoreSearchView(string StoreId, string StoreName);

public sealed record CustomerStoreLinkRequest(
    string StoreId,
    string MemberId,
    string Password,
    string ReferrerMemberId = "");

/// <summary>
/// The last three fields default to empty or false and may be omitted.
/// </summary>
public sealed record CustomerStoreRewardLinkRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    string SourceId,
    string ReferrerMemberId = "",
    string PreviousLinkedAtUtc = "",
    bool WasLinkedBeforeTracking = false);

public sealed record CustomerStoreRewardLinkResult(bool Recorded, string Message);
public sealed record CustomerStoreUnlinkRequest(string StoreId);

/// <summary>
/// Sliding-window limiter; one lock guards the shared map of accepted attempt times per key.
/// </summary>
public sealed class CustomerStoreRequestThrottle
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Queue<DateTimeOffset>> _attempts = new(StringComparer.Ordinal);

    public bool TryReserve(string key, int count, TimeSpan window, DateTimeOffset now)
    {
        lock (_sync)
        {
            // Times at or before the cutoff have expired, so an attempt exactly one window old no
            // longer counts.
            var cutoff = now - window;
            // Drops each key whose newest time has expired, so idle keys do not accumulate.
            foreach (var stale in _attempts
                         .Where(pair => pair.Value.Count == 0 || pair.Value.Last() <= cutoff)
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                _attempts.Remove(stale);
            }

            if (!_attempts.TryGetValue(key, out var queue))
            {
                // Once 4096 keys are tracked, any new key is refused.
                if (_attempts.Count >= 4096) return false;
                _attempts[key] = queue = new Queue<DateTimeOffset>();
            }
            while (queue.Count > 0 && queue.Peek() <= cutoff) queue.Dequeue();
            // Refusals are not recorded. With count 3 and a 60 s window, attempts at 0, 10 and 20
            // s block one at 30 s; at 61 s the 0 s entry is dequeued and it passes.
            if (queue.Count >= count) return false;
            queue.Enqueue(now);
            return true;
        }
    }
}
