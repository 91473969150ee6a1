/*
 * Holds the store's private row and snapshot shapes for member, coupon, reward-grant, meta and
 * consent data, plus a hasher that fingerprints reward-history JSON rows. The hasher writes each
 * row into one reused buffer and then SHA-256 hashes it. The consent source normalizes its raw
 * history on first read and caches a read-only copy.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial record MemberRenameRow;

    private sealed record EncryptedRow(string RowKey, string EncryptedPayload);

    private sealed record MemberSummarySnapshotRow(
        DateTime UpdatedAtUtc,
        int StoredSize,
        string RowVersion,
        MemberProfileSnapshot Member);

    private sealed record PendingRewardGrantChatNotice(
        RewardGrantChatNoticeSnapshot Notice,
        string RetirementCutoff);

    /// <summary>
    /// One buffer and writer serve every call, so an instance must not be shared across concurrent
    /// calls.
    /// </summary>
    internal sealed class RewardHistoryRowHasher : IDisposable
    {
        private readonly ArrayBufferWriter<byte> _buffer = new(1024);
        private readonly Utf8JsonWriter _writer;

        public RewardHistoryRowHasher()
        {
            _writer = new Utf8JsonWriter(_buffer);
        }

        public string Hash(JsonNode row)
        {
            // Clearing the buffer and resetting the writer keeps bytes and nesting state from the
            // previous row out of this digest.
            _buffer.Clear();
            _writer.Reset(_buffer);
            row.WriteTo(_writer);
            _writer.Flush();
            // Yields 64 uppercase hex characters, two for each of SHA-256's 32 bytes.
            return Convert.ToHexString(SHA256.HashData(_buffer.WrittenSpan));
        }

        /// <summary>
        /// Recomputes the digest on the stack without allocating a string, then compares ordinally,
        /// so a stored hash in lowercase hex never matches.
        /// </summary>
        public bool Matches(JsonNode row, string storedHash)
        {
            _buffer.Clear();
            _writer.Reset(_buffer);
            row.WriteTo(_writer);
            _writer.Flush();
            Span<byte> digest = stackalloc byte[32];
            SHA256.HashData(_buffer.WrittenSpan, digest);
            Span<char> hex = stackalloc char[64];
            // 32 digest bytes fill exactly 64 chars, so the length check rejects any partial
            // conversion.
            return Convert.TryToHexString(digest, hex, out var written)
                && written == hex.Length
                && hex.SequenceEqual(storedHash.AsSpan());
        }

        public void Dispose()
        {
            _buffer.Clear();
            _writer.Dispose();
        }
    }

    private sealed class TimeCouponOwnerSnapshotRow
    {
        public TimeCouponOwnerSnapshotRow(
            DateTime updatedAtUtc,
            int storedSize,
            string rowVersion,
            TimeCouponSnapshot coupon,
            DateTime lastSeenUtc)
        {
            UpdatedAtUtc = updatedAtUtc;
            StoredSize = storedSize;
            RowVersion = rowVersion;
            Coupon = coupon;
            LastSeenUtc = lastSeenUtc;
        }

        public DateTime UpdatedAtUtc { get; }
        public int StoredSize { get; }
        public string RowVersion { get; }
        public TimeCouponSnapshot Coupon { get; }
        /// <summary>
        /// The only settable property; the other values are fixed when the row is constructed.
        /// </summary>
        public DateTime LastSeenUtc { get; set; }
    }

    private sealed record VersionedMetaEntry(string Digest, string Key, object Value);

    private sealed record RewardHistoryEnvelopeSource(JsonElement Root);

    private sealed class MarketingPrivacyConsentSource
    {
        private MarketingPrivacyConsentHistorySnapshot? _normalized;

        public MarketingPrivacyConsentSource(MarketingPrivacyConsentHistorySnapshot raw)
        {
            Raw = raw;
        }

        public MarketingPrivacyConsentHistorySnapshot Raw { get; }
        public MarketingPrivacyConsentHistorySnapshot Normalized =>
            _normalized ??= Freeze(MarketingSettingsDefaults.NormalizePrivacyConsentHistory(Raw));

        /// <summary>
        /// Copies Records into a new array behind a read-only wrapper, so changes to the source
        /// list do not reach the cached snapshot; null Records stay null.
        /// </summary>
        private static MarketingPrivacyConsentHistorySnapshot Freeze(
            MarketingPrivacyConsentHistorySnapshot history) =>
            history with
            {
                Records = history.Records is null
                    ? null
                    : Array.AsReadOnly(history.Records.ToArray())
            };
    }
}
