/*
 * Serves the store's reward-marketing reads and seat-cleanup writes, and holds the shared
 * constants, serializer settings and process-wide caches used by the rest of the class. Each data
 * method follows the same order: `EnsureCreated`, then fetch the current encryption key, then open
 * a connection. The key is used to decrypt stored payloads and to encrypt any that are written
 * back. Reward reads load only the named sections of the reward history document for one member
 * and then project them through `RewardMarketingPublication`. The seat method reads and rewrites
 * one encrypted row inside a single locked transaction.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static readonly TimeSpan MarketingParticipantReadPruneInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CashVaultAuthoritativeRecoveryOverlap = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CashVaultAuthoritativeTrackingStartGrace = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CashVaultAuthoritativeRecoveryThrottle = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ConnectionFailureRetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read. Output is
    /// compact, and type metadata comes from the resolver built by `GameDetailSummaryStorage`.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        TypeInfoResolver = GameDetailSummaryStorage.CreateResolver()
    };
    /// <summary>
    /// Maps each table name to the column that identifies its rows, for example
    /// `remote_control_clients` to `pc_number`. Ordinal comparison means table names must match
    /// exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KeyRotationPayloadRowTables =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pc_messages"] = "row_key",
            ["operation_logs"] = "row_key",
            ["remote_control_clients"] = "pc_number",
            ["client_hardware_inventory"] = "pc_number",
            ["pubg_game_data"] = "row_key",
            ["product_order_history_rows"] = "order_id"
        };
    private static readonly IReadOnlySet<string> KeyRotationLedgerTables = new HashSet<string>(StringComparer.Ordinal)
    {
        "operation_logs"
    };
    private sealed partial record BackupEncryptionKeyResolution(string Key, string Source);
    private static readonly TimeSpan MemberPayloadAliasIndexLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static, so every `ElbeDexStore` instance in the process shares these entries, keyed
    /// ordinally.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MemberPayloadAliasIndex> MemberPayloadAliasIndexes = new(StringComparer.Ordinal);
    private static readonly TimeSpan MemberSummarySnapshotFullReloadInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The `with` expression returns a copy in which the reward name, product name and coupon name
    /// are empty and the unit price is zero. Every other field keeps the input's value.
    /// </summary>
    internal static LeagueOfLegendsMarketingRewardSnapshot CreateLeaguePublicationReward(LeagueOfLegendsMarketingRewardSnapshot reward) => reward with
    {
        RewardName = string.Empty,
        ProductName = string.Empty,
        ProductCouponName = string.Empty,
        ProductUnitPrice = 0
    };
    /// <summary>
    /// The scope is the normalized member id, a pipe, then the source unchanged. For example, the
    /// same member with sources `app` and `list` gets two distinct keys.
    /// </summary>
    internal static string CreateParticipantReadCacheScope(string memberId, string source) => InputSecurity.NormalizeMemberIdentifier(memberId, 100, "") + "|" + source;
    /// <summary>
    /// Only the incoming value is normalized; `filter.memberId` is compared as stored. A match
    /// therefore needs it to equal the normalized form, ignoring case.
    /// </summary>
    private static bool ContainsMember(string? value, ref MemberSummarySnapshotFilter filter) => string.Equals(InputSecurity.NormalizeMemberIdentifier(value, 100, ""), filter.memberId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null becomes empty, control characters are dropped first, and then at most `maxLength`
    /// characters are kept. For example, "a\tbc" with a limit of 2 gives "ab". A zero or negative
    /// limit gives an empty string.
    /// </summary>
    internal static string SanitizeReportOperatorText(string? value, int maxLength) => new string((value ?? string.Empty).Where(c => !char.IsControl(c)).Take(maxLength).ToArray());
    private sealed record LoungeMessageRow(string MessageId, string MemberId, string DisplayName, string Text, DateTime CreatedAtUtc);
    private sealed record SeatLayoutBackupRow(int SortOrder, SeatLayoutSnapshot Seat);
    private sealed record SeatLayoutRowState(string RowKey, int SortOrder, SeatLayoutSnapshot Seat, bool RequiresRewrite);
    /// <summary>
    /// Loads only the `observations` and `logs` sections for this member. It projects the same
    /// state for the app, list and banner channels, then merges the results into one row per
    /// campaign.
    /// </summary>
    private IReadOnlyList<RewardMarketingCampaignPublication> LoadRewardMarketingAllChannelPublicationsCore(
        string memberId,
        DateTime nowUtc,
        MemberProfileSnapshot member)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        // App/List/Banner 세 surface는 같은 리워드 state에서만 파생한다.
        var state = ReadRewardHistoryDocument(
            connection,
            null,
            encryptionKey,
            RewardMarketingMetaKey,
            "reward",
            RewardMarketingRules.CreateState(),
            RewardHistorySections,
            new[] { "observations", "logs" },
            memberId);
        var consent = LoadMarketingPrivacyConsentHistory();
        // Uses the latest consent time among this member's granted, unrevoked records, with the
        // member id compared case-insensitively. `Max` over an empty nullable sequence returns
        // null, so a member without such consent gets no boundary.
        DateTime? noticeBoundaryUtc = (consent.Records ?? Array.Empty<MarketingPrivacyConsentRecordSnapshot>())
            .Where(row => string.Equals(row.MemberId, memberId, StringComparison.OrdinalIgnoreCase)
                && row.Status == "granted" && string.IsNullOrWhiteSpace(row.RevokedAtUtc))
            .Select(row => (DateTime?)RewardMarketingRules.Utc(row.ConsentedAtUtc))
            .Max();
        var appRewards = RewardMarketingPublication.Project(state, member, nowUtc, "app", noticeBoundaryUtc);
        var listRewards = RewardMarketingPublication.Project(state, member, nowUtc, "list", noticeBoundaryUtc);
        var bannerRewards = RewardMarketingPublication.Project(state, member, nowUtc, "banner", noticeBoundaryUtc);
        // Grouping keeps the first row in app, list, banner order, and sets `Banner` if any
        // channel flagged it. For example, campaign c1 projected by app (Banner false) and by
        // banner (Banner true) becomes the app row with Banner true.
        return appRewards.Concat(listRewards).Concat(bannerRewards)
            .GroupBy(row => row.CampaignId, StringComparer.Ordinal)
            .Select(group => group.First() with { Banner = group.Any(row => row.Banner) })
            .ToArray();
    }
    public IReadOnlyList<ClientMarketingRewardLogSnapshot> LoadRewardMarketingMemberLogs(string memberId, int maxCount = 30)
    {
        // A blank member id returns an empty list before any database work.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return Array.Empty<ClientMarketingRewardLogSnapshot>();
        }
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        var state = ReadRewardHistoryDocument(
            connection,
            null,
            encryptionKey,
            RewardMarketingMetaKey,
            "reward",
            RewardMarketingRules.CreateState(),
            RewardHistorySections,
            new[] { "logs" },
            memberId);
        return RewardMarketingPublication.ProjectMemberLogs(state, memberId, maxCount);
    }
    /// <summary>
    /// Removes the stored cleanup state from one wireless seat. The explicit seat number must be an exact
    /// normalized identifier; the row is locked while reading so it cannot be overwritten by stale state.
    /// </summary>
    public bool ClearWirelessSeatCleanup(string pcNumber)
    {
        // The id must already equal its normalized form. Input that normalization would alter,
        // such as one with surrounding spaces, is rejected rather than corrected.
        if (string.IsNullOrWhiteSpace(pcNumber) || pcNumber != InputSecurity.NormalizeIdentifier(pcNumber, 64, "-"))
        {
            throw new ArgumentException("좌석 번호가 올바르지 않습니다.");
        }
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var select = connection.CreateCommand();
        select.Transaction = transaction;
        // `FOR UPDATE` holds the row lock until commit or rollback, so a concurrent writer waits
        // instead of overwriting the state read here.
        select.CommandText = "SELECT payload FROM seat_layouts WHERE row_key = @rowKey FOR UPDATE;";
        select.Parameters.AddWithValue("rowKey", pcNumber);
        // A missing row throws here. The transaction is then disposed without a commit, which
        // rolls it back and releases the lock.
        var current = EncryptionServices.Decrypt(select.ExecuteScalar() as string ?? throw new KeyNotFoundException("좌석을 찾을 수 없습니다."), encryptionKey);
        var cleared = WirelessSeatCleanupPolicy.ClearStoredPayload(current);
        // When nothing changes, the commit only releases the lock. No row is written and the
        // last-saved meta timestamp is left untouched.
        if (current == cleared)
        {
            transaction.Commit();
            return false;
        }
        var updatedAtUtc = DateTime.UtcNow;
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE seat_layouts SET payload = @payload, updated_at_utc = @updatedAtUtc WHERE row_key = @rowKey;";
        update.Parameters.AddWithValue("rowKey", pcNumber);
        update.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(cleared, encryptionKey));
        update.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
        update.ExecuteNonQuery();
        // The meta entry gets the same instant as the row's `updated_at_utc`, in round-trip "O"
        // format, within the same transaction.
        UpsertMeta(connection, transaction, LastSeatLayoutsSavedKey, updatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return true;
    }
    /// <summary>
    /// `AsyncLocal` gives each async flow its own count. Values flow into awaited calls, but
    /// changes made in child flows do not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<long> _productMileageFinancialRowsRead = new();
    private static readonly AsyncLocal<long> _rewardDiscountCouponFinancialRowsRead = new();
    /// <summary>
    /// The full section set for the reward history document; the readers above pass this alongside
    /// the smaller subset they actually load.
    /// </summary>
    private static readonly string[] RewardHistorySections = ["logs", "observations", "discountCoupons", "deliveryOutbox", "mileageExchanges", "mileageExpiryNotices", "trustedLinks"];
    /// <summary>
    /// 비밀 본문 및 회원별 누적 영수증 payload는 제외하고 카운터/노출 완료 필드만 갱신합니다.
    /// </summary>
    private static readonly string[] ObservedGrantWritableSections = ["logs", "discountCoupons", "deliveryOutbox"];
    private static readonly string[] ObservedGrantMemberSections = ["observations", "mileageExchanges"];
    private static readonly TimeSpan TimeCouponOwnerSnapshotFullReloadInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TimeCouponOwnerSnapshotRowIdleLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Static and concurrent, so all store instances and threads share one set of entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VersionedMetaEntry> VersionedMetaValues = new(StringComparer.Ordinal);
    private sealed record TimeCouponStorageRow(string RowKey, int SortOrder, TimeCouponSnapshot Coupon);
}
