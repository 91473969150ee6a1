/*
 * Supports game missions and kiosk device settings, all stored as rows of the meta table.
 * RewardMarketingRules.Id turns lowercased, pipe-joined parts into prefixed ids for grant slots,
 * periods and events, and turns a serialized, normalized event into a fingerprint. Validation,
 * reward mapping and a member rename operate on the encrypted mission ledger, which the readers
 * lock FOR UPDATE inside a caller's transaction. Mission date windows are written as plain JSON
 * and matched by a SQL fragment against game record rows. Kiosk settings are saved under an
 * advisory lock with a revision check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using System.Net.Http.Json;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Game kind, event id, member id and tier id are lowercased, but periodKey keeps its case. For
    /// example, ("Valorant","E1","p1","M7","T2",3) joins to "valorant|e1|p1|m7|t2|3", which is
    /// passed to Id and prefixed with "gms", so the slot depends on the member id and must be
    /// rebuilt when a member is renamed.
    /// </summary>
    public static string GameMissionGrantSlotId(
        string gameKind,
        string eventId,
        string periodKey,
        string memberId,
        string tierId,
        int prizeRank)
        => "gms" + RewardMarketingRules.Id(string.Join(
            "|",
            gameKind.ToLowerInvariant(),
            eventId.ToLowerInvariant(),
            periodKey,
            memberId.ToLowerInvariant(),
            tierId.ToLowerInvariant(),
            prizeRank));

    /// <summary>
    /// Uses the same scheme as the grant slot id but with only the first three parts and the "gmp"
    /// prefix, so all members and tiers of one period share one id.
    /// </summary>
    public static string GameMissionPeriodId(string gameKind, string eventId, string periodKey)
        => "gmp" + RewardMarketingRules.Id(string.Join(
            "|",
            gameKind.ToLowerInvariant(),
            eventId.ToLowerInvariant(),
            periodKey));

    private static string GameMissionEventId(string gameKind, string eventId)
        => "gme" + RewardMarketingRules.Id(gameKind.ToLowerInvariant() + "|" + eventId.ToLowerInvariant());

    /// <summary>
    /// Builds a fingerprint of an event's reward-relevant definition. IsEnabled, the title and the
    /// description are cleared first, so toggling or rewording an event leaves the fingerprint
    /// unchanged.
    /// </summary>
    private static string GameMissionDefinitionFingerprint(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot item)
    {
        // Null tier, prize and reward lists become empty lists, so a null list and an empty list
        // serialize alike and yield the same fingerprint.
        var gameMission = item.GameMission is null
            ? null
            : item.GameMission with
            {
                Tiers = (item.GameMission.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>()).Select(tier => tier with
                {
                    Rewards = (tier.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>())
                        .Select(reward => reward with { }).ToList()
                }).ToList(),
                Ranking = item.GameMission.Ranking is null ? null : item.GameMission.Ranking with
                {
                    Prizes = (item.GameMission.Ranking.Prizes ?? Array.Empty<GameMissionRankPrizeSnapshot>())
                        .Select(prize => prize with
                        {
                            Rewards = (prize.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>())
                                .Select(reward => reward with { }).ToList()
                        }).ToList()
                }
            };
        // The serialized event is followed by "|" and the game kind, so identical definitions
        // under different games get different fingerprints.
        return RewardMarketingRules.Id(string.Concat(JsonSerializer.Serialize(item with
        {
            IsEnabled = false,
            MissionTitle = "",
            MissionDescription = "",
            GameMission = gameMission,
            Rewards = (item.Rewards ?? []).Select(reward => reward with { }).ToList()
        }, SerializerOptions), "|", gameKind));
    }

    /// <summary>
    /// Must run inside the caller's transaction, because ReadGameMissionLedger adds FOR UPDATE only
    /// when a transaction is passed, which keeps the read-modify-write of the ledger atomic.
    /// </summary>
    private static void RenameGameMissionMember(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string oldId,
        string newId)
    {
        var ledger = ReadGameMissionLedger(connection, transaction, key);
        var grants = (JsonObject)ledger["grants"]!;
        // The entries are copied with ToList because grants is re-keyed during the loop.
        foreach (var (slotId, value) in grants.ToList())
        {
            if (value is not JsonObject grant || !string.Equals(RewardMarketingRules.Text(grant, "memberId"), oldId, StringComparison.OrdinalIgnoreCase)) continue;
            grant["memberId"] = newId;
            var newSlotId = GameMissionGrantSlotId(
                RewardMarketingRules.Text(grant, "gameKind"),
                RewardMarketingRules.Text(grant, "eventId"),
                RewardMarketingRules.Text(grant, "periodKey"),
                newId,
                RewardMarketingRules.Text(grant, "tierId"),
                RewardMarketingRules.Number(grant, "prizeRank"));
            // The old key is removed before the new one is assigned. A rename differing only in
            // case yields the same lowercased slot id, and the grant must end up stored under that
            // key, not deleted. An existing grant already at newSlotId is overwritten.
            grants.Remove(slotId);
            grants[newSlotId] = grant;
        }
        foreach (var period in ((JsonObject)ledger["periods"]!).Select(pair => pair.Value))
        {
            // Periods without an evaluation snapshot have nothing to rename and are skipped.
            var snapshot = period?["evaluation"];
            if (snapshot is null) continue;
            foreach (var section in new[] { "members", "grantCandidates" })
                foreach (var member in RewardMarketingRules.Array(snapshot, section).OfType<JsonObject>())
                    if (string.Equals(RewardMarketingRules.Text(member, "memberId"), oldId, StringComparison.OrdinalIgnoreCase))
                        member["memberId"] = newId;
        }
        // The ledger is written back encrypted with the same key used to decrypt it.
        UpsertMeta(connection, transaction, GameMissionLedgerMetaKey, EncryptionServices.Encrypt(ledger.ToJsonString(), key));
    }

    private static void ValidateGameMissionEventForStorage(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot item,
        ProductCatalogSnapshot catalog,
        bool validateProducts)
    {
        // Events without a game mission may not carry coupons, which are allowed only in mission
        // tiers or rank prizes.
        if (item.GameMission is null)
        {
            if ((item.Rewards ?? []).Any(reward => reward.RewardType == "coupon"))
                throw new ArgumentException("할인 쿠폰은 계단식 복합 보상 또는 점수 순위 대회에서 지급해 주세요.");
            return;
        }
        if (!GameMissionDefaults.ValidateEvent(item, gameKind, out var error)) throw new ArgumentException(error);
        // Unparseable dates and spans over 89 days fail with the same message. An 89-day
        // difference covers 90 calendar days counting both ends, for example day 1 through day 90.
        if (!GameMissionDefaults.TryParseKoreanDate(item.StartsAtLocal, out var start)
            || !GameMissionDefaults.TryParseKoreanDate(item.EndsAtLocal, out var end)
            || (end - start).TotalDays > 89)
            throw new ArgumentException("게임 기록 보관 기간에 맞춰 미션 기간은 최대 90일로 설정해 주세요.");
        // Rank missions pay from ranking prizes, and every other structure pays from tiers.
        var rewards = item.GameMission.Structure == "rank"
            ? (item.GameMission.Ranking?.Prizes ?? []).SelectMany(prize => prize.Rewards ?? [])
            : (item.GameMission.Tiers ?? []).SelectMany(tier => tier.Rewards ?? []);
        foreach (var reward in rewards)
        {
            if (reward.RewardType is not ("service-time" or "mileage" or "product-mileage" or "product" or "coupon"))
                throw new ArgumentException("지원하지 않는 게임 미션 보상입니다.");
            if (reward.RewardType == "coupon" && (reward.Amount < 1 || reward.Amount > 1_000_000))
                throw new ArgumentException("할인 쿠폰은 1~1,000,000원으로 설정해 주세요.");
            // A coupon has already passed its own 1 to 1,000,000 check. Every reward's quantities
            // must lie within 0 to 10,000,000.
            if (reward.Amount is < 0 or > 10_000_000 || reward.ServiceTimeMinutes is < 0 or > 10_000_000
                || reward.MileageAmount is < 0 or > 10_000_000 || reward.ProductCouponQuantity is < 0 or > 10_000_000)
                throw new ArgumentException("게임 미션 보상 수량 범위를 확인해 주세요.");
            // Product rewards are checked against the catalog only when validateProducts is set.
            // They need a matching product id that is also enabled for sale.
            if (validateProducts && reward.RewardType == "product" && !catalog.Products.Any(product => product.ProductId == reward.ProductId && product.IsSaleEnabled))
                throw new ArgumentException("게임 미션의 상품 보상을 실제 판매 중인 상품에 연결해 주세요.");
        }
    }

    /// <summary>
    /// Yields League of Legends, then Valorant, then PUBG events, each paired with the game-kind
    /// string used in ids and retention windows.
    /// </summary>
    private static IEnumerable<(string GameKind, LeagueOfLegendsMarketingEventSnapshot Event)> GameMissionEvents(
        MarketingSettingsSnapshot settings)
    {
        foreach (var item in settings.LeagueOfLegends?.Events ?? []) yield return ("league-of-legends", item);
        foreach (var item in settings.Valorant?.Events ?? []) yield return ("valorant", item);
        foreach (var item in settings.PubgBattlegrounds?.Events ?? []) yield return ("pubg-battlegrounds", item);
    }

    /// <summary>
    /// Any reward type outside the four listed, including "service-time", maps to "time". The
    /// amount is the larger of Amount and the type's own field. For example, a product with Amount
    /// 0 and ProductCouponQuantity 2 gives 2. A result of zero or less throws.
    /// </summary>
    private static JsonObject ToGameMissionAccountingReward(LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        var type = reward.RewardType switch
        {
            "product" => "product",
            "mileage" => "mileage",
            "product-mileage" => "product-mileage",
            "coupon" => "coupon",
            _ => "time"
        };
        var amount = type switch
        {
            "product" => Math.Max(reward.Amount, reward.ProductCouponQuantity),
            "mileage" => Math.Max(reward.Amount, reward.MileageAmount),
            "product-mileage" => Math.Max(reward.Amount, reward.MileageAmount),
            "coupon" => reward.Amount,
            _ => Math.Max(reward.Amount, reward.ServiceTimeMinutes)
        };
        if (amount <= 0) throw new ArgumentException("게임 미션 보상은 양수여야 합니다.");
        var accounting = new JsonObject
        {
            ["type"] = type,
            ["amount"] = amount,
            ["productId"] = reward.ProductId
        };
        return accounting;
    }

    /// <summary>
    /// Locks the settings row for the transaction. A missing or empty value yields default
    /// settings, and a value that fails to decrypt is parsed as plaintext JSON.
    /// </summary>
    private static MarketingSettingsSnapshot ReadGameMissionMarketingSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        const string sql = "SELECT meta_value FROM meta WHERE meta_key=@key FOR UPDATE;";
        using var cmd = connection.CreateCommand(); cmd.Transaction = transaction; cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("key", MarketingSettingsMetaKey);
        if (cmd.ExecuteScalar() is not string value || value.Length == 0) return MarketingSettingsDefaults.CreateDefaultSettings();
        string plain; try { plain = EncryptionServices.Decrypt(value, key); } catch { plain = value; }
        return MarketingSettingsDefaults.Normalize(JsonSerializer.Deserialize<MarketingSettingsSnapshot>(plain, SerializerOptions));
    }

    /// <summary>
    /// A missing or empty ledger starts as an empty schema-version-1 object. Decryption errors are
    /// not caught here, and JSON that is not an object throws InvalidDataException.
    /// </summary>
    private static JsonObject ReadGameMissionLedger(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        using var _ = WorkAllocationTelemetry.Measure(MeasuredWork.GameLedgerRead);
        const string sql = "SELECT meta_value FROM meta WHERE meta_key=@key";
        using var cmd = connection.CreateCommand(); cmd.Transaction = transaction; cmd.CommandText = sql + (transaction is null ? ";" : " FOR UPDATE;");
        cmd.Parameters.AddWithValue("key", GameMissionLedgerMetaKey);
        if (cmd.ExecuteScalar() is not string value || value.Length == 0) return new JsonObject
        {
            ["schemaVersion"] = 1, ["eventLocks"] = new JsonObject(), ["periods"] = new JsonObject(), ["grants"] = new JsonObject()
        };
        // Records the ciphertext length in the read measurement.
        _.AddInputCharacters(value.Length);
        return JsonNode.Parse(EncryptionServices.Decrypt(value, key)) as JsonObject
            ?? throw new InvalidDataException("게임 미션 지급 원장이 손상되었습니다.");
    }

    /// <summary>
    /// Returns the member ids whose consent record is "granted" and has no revocation time. The set
    /// ignores case to match how member ids are compared elsewhere.
    /// </summary>
    private static HashSet<string> ReadGameMissionConsentingMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT meta_value FROM meta WHERE meta_key=@key FOR UPDATE;";
        cmd.Parameters.AddWithValue("key", MarketingPrivacyConsentsMetaKey);
        if (cmd.ExecuteScalar() is not string value || value.Length == 0) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string plain;
        try { plain = EncryptionServices.Decrypt(value, key); } catch { plain = value; }
        var history = JsonSerializer.Deserialize<MarketingPrivacyConsentHistorySnapshot>(plain, SerializerOptions)
            ?? new MarketingPrivacyConsentHistorySnapshot([]);
        return (history.Records ?? [])
            .Where(record => record.Status == "granted" && string.IsNullOrWhiteSpace(record.RevokedAtUtc))
            .Select(record => record.MemberId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stores one UTC window per mission event with parseable dates. Events with no mission, with
    /// unparseable dates, or with an end year of 9999 or later get no window.
    /// </summary>
    private static void RewriteGameMissionRetention(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        MarketingSettingsSnapshot settings)
    {
        var retention = new JsonArray();
        foreach (var (gameKind, item) in GameMissionEvents(settings))
        {
            if (item.GameMission is null
                || !GameMissionDefaults.TryParseKoreanDate(item.StartsAtLocal, out var start)
                || !GameMissionDefaults.TryParseKoreanDate(item.EndsAtLocal, out var end)
                || end.Year >= 9999) continue;
            // The end is exclusive, set at Korean midnight of the day after the end date. An event
            // ending on the 10th therefore covers all of the 10th up to midnight starting the
            // 11th.
            retention.Add(new JsonObject
            {
                ["gameKind"] = gameKind,
                ["start"] = GameMissionDefaults.KoreanMidnightUtc(start).ToString("O"),
                ["end"] = GameMissionDefaults.KoreanMidnightUtc(end.AddDays(1)).ToString("O")
            });
        }
        // The windows are stored unencrypted, because the fragment from
        // GameMissionPendingProtectionSql casts meta_value to jsonb inside SQL.
        UpsertMeta(connection, transaction, GameMissionRetentionMetaKey, retention.ToJsonString());
    }

    /// <summary>
    /// Returns a WHERE-clause suffix that excludes rows of the table whose ended_at_utc falls
    /// inside any stored window for the game kind. The table name is interpolated directly, so only
    /// the three listed tables are accepted. Single quotes in the game kind are doubled.
    /// </summary>
    private static string GameMissionPendingProtectionSql(string gameKind, string table)
    {
        if (table is not ("riot_league_game_data" or "riot_valorant_game_data" or "pubg_game_data"))
            throw new ArgumentException("Unsupported game record table.");
        var safeGameKind = gameKind?.Replace("'", "''");
        // The CASE expression yields an empty array for every other meta row, so only the
        // retention row contributes windows.
        return $" AND NOT EXISTS (SELECT 1 FROM meta retention CROSS JOIN LATERAL jsonb_array_elements(CASE WHEN retention.meta_key='{GameMissionRetentionMetaKey}' THEN retention.meta_value::jsonb ELSE '[]'::jsonb END) bounds WHERE bounds->>'gameKind'='{safeGameKind}' AND {table}.ended_at_utc >= (bounds->>'start')::timestamptz AND {table}.ended_at_utc < (bounds->>'end')::timestamptz)";
    }

    /// <summary>
    /// Trims and uppercases the kiosk id, so " k1 " and "K1" address the same row.
    /// </summary>
    private static string KioskDeviceSettingsKey(string kioskId)
        => "kiosk.deviceSettings." + kioskId.Trim().ToUpperInvariant();

    /// <summary>
    /// Reads without a transaction or lock and returns null when the kiosk has no stored settings.
    /// </summary>
    public KioskDeviceSettingsCommand? LoadKioskDeviceSettings(string kioskId)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        return ReadKioskDeviceSettings(connection, null, KioskDeviceSettingsKey(kioskId));
    }

    /// <summary>
    /// Kiosk settings are stored as plain JSON and read with the default serializer options, not
    /// SerializerOptions.
    /// </summary>
    private static KioskDeviceSettingsCommand? ReadKioskDeviceSettings(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string key)
    {
        using var command = new NpgsqlCommand(
            "SELECT meta_value FROM meta WHERE meta_key = @key",
            connection,
            transaction);
        command.Parameters.AddWithValue("key", key);
        return command.ExecuteScalar() is string value
            ? JsonSerializer.Deserialize<KioskDeviceSettingsCommand>(value)
            : null;
    }

    /// <summary>
    /// Settings are validated before any connection is opened. The advisory lock on hashtext of the
    /// key serializes concurrent saves for the same kiosk until commit or rollback.
    /// </summary>
    public KioskDeviceSettingsCommand SaveKioskDeviceSettings(
        string kioskId,
        KioskDeviceSettingsSaveRequest request)
    {
        var settings = KioskDeviceSettingsSnapshot.Validate(request.Settings);
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        var key = KioskDeviceSettingsKey(kioskId);
        using (var lockCommand = new NpgsqlCommand(
            "SELECT pg_advisory_xact_lock(hashtext(@key))",
            connection,
            transaction))
        {
            lockCommand.Parameters.AddWithValue("key", key);
            lockCommand.ExecuteNonQuery();
        }
        var current = ReadKioskDeviceSettings(connection, transaction, key);
        // Optimistic check: when no row exists, the expected revision must be the empty string. On
        // a mismatch the exception disposes the transaction uncommitted, so nothing is written.
        if (!string.Equals(
                current?.Revision ?? "",
                request.ExpectedRevision,
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                "다른 카운터에서 설정을 변경했습니다. 새로고침 후 다시 저장해 주세요.");
        // Each save issues a fresh revision in 32-hex-digit form, which the caller must send as
        // ExpectedRevision on its next save.
        var stored = new KioskDeviceSettingsCommand(Guid.NewGuid().ToString("N"), settings);
        UpsertMeta(connection, transaction, key, JsonSerializer.Serialize(stored));
        transaction.Commit();
        return stored;
    }
}
