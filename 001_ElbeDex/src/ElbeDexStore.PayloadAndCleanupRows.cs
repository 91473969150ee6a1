/*
 * Declares the nested data shapes the store passes around: backup payloads, member profile and
 * verification-history payloads, and log and seat-settlement query parameters. It also declares an
 * accumulator that picks PUBG game-data rows for deletion. The accumulator takes rows one at a
 * time through Add and builds up a set of row keys to delete. Callers should read RowKeysToDelete
 * only after every row has been added, because a later row can mark earlier rows of the same match
 * for deletion.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Npgsql;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using ImageCodecInfo = System.Drawing.Imaging.ImageCodecInfo;
using Encoder = System.Drawing.Imaging.Encoder;
using EncoderParameters = System.Drawing.Imaging.EncoderParameters;
using EncoderParameter = System.Drawing.Imaging.EncoderParameter;
using BitmapData = System.Drawing.Imaging.BitmapData;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using SdPoint = System.Drawing.Point;
using SdRectangle = System.Drawing.Rectangle;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial record BackupEncryptionKeyResolution;

    private sealed record ProductBackupPayload(
        string BackupDatabasePath,
        ProductCatalogSnapshot Catalog,
        ProductDisplaySettingsSnapshot DisplaySettings,
        DateTime? BackupUpdatedAt,
        bool HasEncryptionKey);

    private sealed class MemberProfileSummaryPayload
    {
        public string MemberId { get; set; }
        public string Gender { get; set; }
        public string MemberName { get; set; }
        public string BirthDate { get; set; }
        public string MembershipGrade { get; set; }
        public string AgeCategory { get; set; }
        public string Contact { get; set; }
        public string GuardianContact { get; set; }
        public bool IsRegularCustomer { get; set; }
        public string RegisteredDate { get; set; }
        public string RatePlan { get; set; }
        public string RatePlanNote { get; set; }
        public string RemainingTime { get; set; }
        public string TotalUsageTime { get; set; }
        public string TotalSpentAmount { get; set; }
        public string TotalVisitCount { get; set; }
        public string VerificationStatus { get; set; }
        public string VerificationProvider { get; set; }
        public string VerificationDate { get; set; }
        public string FavoriteGame { get; set; }
        public string Memo { get; set; }
        public string VehicleNumber { get; set; }
        public int MileageBalance { get; set; }
        public int ProductMileageBalance { get; set; }
        public string DeletionRequestedAtUtc { get; set; }
        public string DeleteScheduledAtUtc { get; set; }
        public string DeletionReason { get; set; }
        public string LastVisitDate { get; set; }
        public bool IsLoginBlocked { get; set; }
        public bool RequiresPasswordChange { get; set; }
        public List<MemberProductDiscountSnapshot> ProductDiscounts { get; set; }
    }

    private sealed class MemberVerificationHistoryPayload
    {
        public string MemberId { get; set; }
        public string VerificationHistory { get; set; }
    }

    private sealed record RiotLeagueDuplicateIdentity(string Column, string Value);

    /// <summary>
    /// Groups rows by store and match id. A match that reaches 16 distinct participant identities
    /// is flagged, and every row stored for it and every later row of it goes into the delete set.
    /// </summary>
    internal sealed class PubgGameDataCleanupAccumulator
    {
        private sealed class MatchRows
        {
            /// <summary>
            /// Once set, this stays true, so later rows of the same match skip grouping and are
            /// deleted at once.
            /// </summary>
            internal bool IsSuspicious;
            internal readonly List<string> RowKeys = [];
            internal readonly HashSet<string> Participants = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key is StoreId and PubgMatchId joined by a separator and compared
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, MatchRows> _matches =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Row keys are compared ordinally, so two keys that differ only in case count as separate
        /// rows.
        /// </summary>
        private readonly HashSet<string> _rowKeysToDelete = new(StringComparer.Ordinal);

        internal IReadOnlySet<string> RowKeysToDelete => _rowKeysToDelete;

        internal void Add(string rowKey, PubgGameDataSnapshot snapshot)
        {
            // Null snapshots and rows that ShouldRemoveInvalidPubgGameData flags are deleted
            // without joining any match group.
            if (snapshot is null || ShouldRemoveInvalidPubgGameData(snapshot))
            {
                _rowKeysToDelete.Add(rowKey);
                return;
            }
            // A row with a blank store or match id is kept and never counts toward a match.
            if (string.IsNullOrWhiteSpace(snapshot.StoreId) ||
                string.IsNullOrWhiteSpace(snapshot.PubgMatchId))
            {
                return;
            }

            // The U+001F separator keeps a store "a" with match "bc" apart from a store "ab" with
            // match "c".
            string matchKey = snapshot.StoreId + "\u001F" + snapshot.PubgMatchId;
            if (!_matches.TryGetValue(matchKey, out MatchRows? rows))
            {
                rows = new MatchRows();
                _matches.Add(matchKey, rows);
            }
            if (rows.IsSuspicious)
            {
                _rowKeysToDelete.Add(rowKey);
                return;
            }

            rows.RowKeys.Add(rowKey);
            string participant = ResolvePubgParticipantCleanupIdentity(snapshot);
            // A blank identity still leaves the row in RowKeys, but it does not raise the
            // participant count.
            if (!string.IsNullOrWhiteSpace(participant))
            {
                rows.Participants.Add(participant);
            }
            // For example, 15 distinct participants across 20 stored rows keeps them all. When a
            // row brings the 16th participant, all 21 stored rows, including the current one added
            // above, go to the delete set. The lists are then cleared because later rows take the
            // IsSuspicious path.
            if (rows.Participants.Count >= 16)
            {
                rows.IsSuspicious = true;
                _rowKeysToDelete.UnionWith(rows.RowKeys);
                rows.RowKeys.Clear();
                rows.Participants.Clear();
            }
        }
    }

    private sealed record OperationLogQuery(
        DateTime StartAtUtc,
        DateTime EndAtUtc,
        string LogKind,
        string[] SearchTerms,
        int Page,
        int PageSize);

    /// <summary>
    /// By default the summary is left out and oldest-first ordering is off unless the caller sets
    /// them.
    /// </summary>
    private sealed record SeatSettlementDetailQuery(
        DateTime StartAtUtc,
        DateTime EndAtUtc,
        string? MemberId,
        string? PcNumber,
        string[] SearchTerms,
        int Page,
        int PageSize,
        bool IncludeSummary = false,
        bool SortOldestFirst = false);
}
