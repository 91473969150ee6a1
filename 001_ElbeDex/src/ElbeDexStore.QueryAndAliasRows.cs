/*
 * Declares private parameter records for order-history and cash-vault queries, plus a shared alias
 * index: a volatile snapshot mapping lookup keys to row keys, a lock object for building it, and a
 * concurrent map of written keys.
 */
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial record ProductOrderHistoryRowQuery(
        string PcNumber,
        IReadOnlyCollection<string> Statuses,
        IReadOnlyCollection<string> OrderKinds,
        IReadOnlyCollection<string> OrderIds,
        DateTime? OrderedSinceUtc,
        DateTime? OrderedUntilUtc,
        int Limit,
        string OrderedByMemberId,
        bool RequireOrderedByMemberId);
    private sealed record CashVaultEntryQuery(
        DateTime StartAtUtc,
        DateTime EndAtUtc,
        string EntryKind,
        string SourceKind,
        string[] SearchTerms,
        bool CounterDrawerOnly,
        int Page,
        int PageSize);
    private sealed record CashVaultStoreSnapshotReference(
        string ShiftId,
        DateTime TimestampUtc,
        int CountedAmount,
        string Kind,
        string StaffName);
    private sealed class MemberPayloadAliasIndex
    {
        /// <summary>
        /// Volatile means a snapshot reference assigned on one thread is seen by reads on other
        /// threads without taking BuildSync.
        /// </summary>
        public volatile MemberPayloadAliasSnapshot? Current;
        public readonly object BuildSync = new();
        /// <summary>
        /// The inner dictionaries serve as thread-safe sets, so their byte values carry no meaning.
        /// Outer keys compare ordinally.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>> Written = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// One lookup key can map to several row keys, hence the string arrays.
    /// </summary>
    private sealed record MemberPayloadAliasSnapshot(
        IReadOnlyDictionary<string, string[]> RowKeysByLookupKey,
        DateTime BuiltAtUtc,
        int AliasRowCount,
        int ScannedRowCount);
    private sealed partial record MemberRenameRow(
        string RowKey,
        int SortOrder,
        string Json);
}
