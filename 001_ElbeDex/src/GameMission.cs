/*
 * Validation, normalization and Korean-calendar date rules for game missions attached to marketing
 * events. Normalize repairs a mission definition by filling defaults, clamping numbers and capping
 * list sizes. Validate and ValidateEvent then check it strictly and report the first problem as a
 * user-facing message through an out parameter. Validate compares structure and scope against
 * exact lowercase strings, so it expects a definition that has already been through Normalize. A
 * SHA-256 fingerprint of normalized marketing settings serves as a baseline value, and small
 * helpers convert between UTC instants and Korean (UTC+9) calendar dates.
 */
using System.Globalization;

namespace ElbeDex
{
    public sealed record GameMissionEvaluationSnapshot(
        string PeriodKey,
        string StartsAtUtc,
        string EndsAtUtc,
        bool IsEnded,
        bool HasPendingRecords,
        IReadOnlyList<GameMissionMemberProgressSnapshot> Members,
        IReadOnlyList<GameMissionGrantCandidateSnapshot> GrantCandidates,
        IReadOnlyList<string>? PendingDataIds = null,
        IReadOnlyList<string>? ResolvedDataIds = null)
    {
        /// <summary>
        /// A ranking can only be finalized once the period has ended and no records are still
        /// pending.
        /// </summary>
        public bool CanFinalizeRanking => IsEnded && !HasPendingRecords;
    }

    public static class GameMissionDefaults
    {
        public const int MaxTiers = 10;
        public const int MaxPrizes = 10;
        public const int MaxCompoundRewards = 3;
        public const double MaxTargetValue = 1_000_000_000d;
        public const int MaxMinimumGames = 100_000;
        /// <summary>
        /// Korea uses a fixed UTC+9 offset with no daylight saving, so a constant offset is enough
        /// for every date conversion here.
        /// </summary>
        private static readonly TimeSpan KoreaOffset = TimeSpan.FromHours(9);
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
        /// <summary>
        /// The settings are normalized before hashing, so two inputs that normalize to the same
        /// snapshot give the same 64-character uppercase hex digest. The web serializer defaults
        /// fix the property naming, so the bytes being hashed are produced the same way on every
        /// call.
        /// </summary>
        public static string CreateMarketingSettingsBaseline(MarketingSettingsSnapshot settings)
        {
            var normalized = MarketingSettingsDefaults.Normalize(settings);
            var JSON = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(normalized, JsonOptions);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JSON));
        }

        /// <summary>
        /// This accepts any 64 hex digits in either case, which matches the output of
        /// CreateMarketingSettingsBaseline.
        /// </summary>
        public static bool IsValidMarketingSettingsBaseline(string value)
            => value.Length == 64 && value.All(Uri.IsHexDigit);

        public static GameMissionDefinitionSnapshot? Normalize(GameMissionDefinitionSnapshot? definition, string gameKind)
        {
            if (definition == null) return null;
            // The tokens are lowercased and limited to 20 characters, and a blank result falls
            // back to the ladder structure or the event scope.
            var structure = Token(definition.Structure, 20);
            var scope = Token(definition.Scope, 20);
            var normalized = definition with
            {
                Structure = string.IsNullOrWhiteSpace(structure) ? "ladder" : structure,
                Scope = string.IsNullOrWhiteSpace(scope) ? "event" : scope,
                ProgressMetric = NormalizeMetric(definition.ProgressMetric),
                Tiers = (definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>())
                    .Where(tier => tier != null)
                    .Take(MaxTiers)
                    .Select((tier, index) => tier with
                    {
                        TierId = string.IsNullOrWhiteSpace(tier.TierId) ? $"tier-{index + 1}" : InputSecurity.NormalizeIdentifier(tier.TierId, 64, ""),
                        TargetValue = double.IsFinite(tier.TargetValue) ? Math.Clamp(tier.TargetValue, 0, MaxTargetValue) : 0,
                        Rewards = NormalizeCompoundRewards(tier.Rewards)
                    }).ToList(),
                Ranking = definition.Ranking == null ? null : definition.Ranking with
                {
                    ScoreMetric = NormalizeMetric(definition.Ranking.ScoreMetric),
                    MinimumGames = Math.Clamp(definition.Ranking.MinimumGames, 1, MaxMinimumGames),
                    Prizes = (definition.Ranking.Prizes ?? Array.Empty<GameMissionRankPrizeSnapshot>())
                        .Where(prize => prize != null)
                        .Take(MaxPrizes)
                        .Select(prize => prize with
                        {
                            Rank = Math.Clamp(prize.Rank, 1, MaxPrizes),
                            Rewards = NormalizeCompoundRewards(prize.Rewards)
                        }).ToList()
                }
            };
            return normalized;
        }

        /// <summary>
        /// Null rewards are dropped, at most three are kept, and each kept reward is renumbered by
        /// its position. Inputs [null, A, B] become A with rank 1 and B with rank 2.
        /// </summary>
        public static IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> NormalizeCompoundRewards(
            IEnumerable<LeagueOfLegendsMarketingRewardSnapshot>? rewards)
            => (rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>())
                .Where(reward => reward != null)
                .Take(MaxCompoundRewards)
                .Select((reward, index) => MarketingSettingsDefaults.NormalizeReward(reward) with { Rank = index + 1 })
                .ToList();

        public static bool Validate(GameMissionDefinitionSnapshot? definition, string gameKind, out string error)
        {
            error = string.Empty;
            // A missing definition is valid because the mission is optional. ValidateEvent then
            // skips the date checks for it.
            if (definition == null) return true;
            if (definition.Structure is not ("ladder" or "rank")) return Fail("보상 방식은 단계 보상 또는 점수 순위 대회를 선택해 주세요.", out error);
            if (definition.Scope is not ("event" or "day" or "week")) return Fail("초기화 기간을 확인해 주세요.", out error);
            var metrics = GameMissionMetrics.ForGame(gameKind);
            // The metric is normalized before lookup, so aliases such as "win" are accepted when
            // the game lists "wins".
            if (!metrics.Contains(NormalizeMetric(definition.ProgressMetric), StringComparer.Ordinal))
                return Fail("이 게임에서 지원하는 집계 기준을 선택해 주세요.", out error);

            if (definition.Structure == "ladder")
            {
                var tiers = definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>();
                if (tiers.Count is < 1 or > MaxTiers)
                    return Fail($"단계는 1개부터 {MaxTiers}개까지 추가할 수 있습니다.", out error);
                // Starting from 0 forces the first target to be positive. Each later target must
                // be strictly greater than the one before, so targets 5, 10, 10 fail at the third
                // tier.
                double previous = 0;
                var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var tier in tiers)
                {
                    if (tier == null) return Fail("단계 정보를 확인해 주세요.", out error);
                    // An id must already be in its normalized form and must be unique ignoring
                    // case, so "A1" and "a1" count as duplicates.
                    if (string.IsNullOrWhiteSpace(tier.TierId)
                        || !string.Equals(tier.TierId, InputSecurity.NormalizeIdentifier(tier.TierId, 64, ""), StringComparison.Ordinal)
                        || !identifiers.Add(tier.TierId))
                        return Fail("단계 식별자가 비어 있거나 중복됩니다.", out error);
                    if (!double.IsFinite(tier.TargetValue) || tier.TargetValue <= previous || tier.TargetValue > MaxTargetValue)
                        return Fail("단계 목표는 앞 단계보다 큰 양수로 입력해 주세요.", out error);
                    if (!ValidateRewards(tier.Rewards, out error)) return false;
                    previous = tier.TargetValue;
                }
            }
            else
            {
                var ranking = definition.Ranking;
                if (ranking == null || !metrics.Contains(NormalizeMetric(ranking.ScoreMetric), StringComparer.Ordinal))
                    return Fail("대회의 점수 기준을 선택해 주세요.", out error);
                if (ranking.MinimumGames is < 1 or > MaxMinimumGames)
                    return Fail("최소 참여 판 수는 1판 이상으로 입력해 주세요.", out error);
                var prizes = ranking.Prizes ?? Array.Empty<GameMissionRankPrizeSnapshot>();
                if (prizes.Count is < 1 or > MaxPrizes)
                    return Fail($"순위 보상은 1위부터 {MaxPrizes}위까지 추가할 수 있습니다.", out error);
                for (var index = 0; index < prizes.Count; index++)
                {
                    // Prizes must list ranks 1, 2, 3 and so on in order with no gaps. Ranks 1, 3
                    // fail at the second prize.
                    if (prizes[index] == null || prizes[index].Rank != index + 1)
                        return Fail("순위 보상은 1위부터 차례로 입력해 주세요.", out error);
                    if (!ValidateRewards(prizes[index].Rewards, out error)) return false;
                }
            }
            return true;
        }

        public static bool ValidateEvent(LeagueOfLegendsMarketingEventSnapshot eventItem, string gameKind, out string error)
        {
            if (!Validate(eventItem.GameMission, gameKind, out error)) return false;
            if (eventItem.GameMission == null) return true;
            // Both dates must be exact yyyy-MM-dd strings. The end date may equal the start date,
            // but an end date in year 9999 is rejected.
            if (!TryParseKoreanDate(eventItem.StartsAtLocal, out var starts)
                || !TryParseKoreanDate(eventItem.EndsAtLocal, out var ends)
                || ends < starts
                || ends.Year == 9999)
                return Fail("게임 미션의 시작일과 종료일을 확인해 주세요.", out error);
            // Days counts whole days between the two dates. Dates 89 days apart pass and dates 90
            // days apart fail.
            return (ends - starts).Days < 90
                ? true
                : Fail("게임 미션의 운영 기간은 경기 기록 보관 범위에 맞춰 최대 90일로 설정해 주세요.", out error);
        }

        public static string NormalizeMetric(string? value)
        {
            // The token is lowercased before the alias lookup. Any value without an alias passes
            // through unchanged and is checked later against the game's metric list.
            var metric = Token(value, 40);
            return metric switch
            {
                "qualified-games" or "play" => "games",
                "win" or "chicken" => "wins",
                "kills+assists" => "kills-assists",
                "survive" or "survival" => "play-minutes",
                _ => metric
            };
        }

        /// <summary>
        /// A UTC value of 16:00 becomes 01:00 the next day after adding nine hours, so the Korean
        /// date is the following calendar day.
        /// </summary>
        public static DateTime KoreanDate(DateTime utc)
        {
            var converted = AsUtc(utc).Add(KoreaOffset);
            return converted.Date;
        }

        /// <summary>
        /// This is the inverse of KoreanDate: Korean midnight on a date is 15:00 UTC on the
        /// previous day, and the result is marked as UTC.
        /// </summary>
        public static DateTime KoreanMidnightUtc(DateTime koreanDate)
            => DateTime.SpecifyKind(koreanDate.Date.Subtract(KoreaOffset), DateTimeKind.Utc);

        /// <summary>
        /// A value of Unspecified kind is taken to already be UTC and is relabelled without
        /// shifting. Only a Local value is actually converted.
        /// </summary>
        public static DateTime AsUtc(DateTime value)
            => value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };

        /// <summary>
        /// Parsing uses the invariant culture and one exact pattern, so no other layout or extra
        /// text is accepted.
        /// </summary>
        public static bool TryParseKoreanDate(string? value, out DateTime date)
            => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        private static bool ValidateRewards(
            IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? rewards,
            out string error)
        {
            error = string.Empty;
            // A null list counts as empty and fails, just like a list that holds more than three
            // rewards.
            if (rewards == null || rewards.Count is < 1 or > MaxCompoundRewards)
                return Fail($"각 단계와 순위에 보상을 1개부터 {MaxCompoundRewards}개까지 추가해 주세요.", out error);
            foreach (var reward in rewards)
            {
                if (reward == null) return Fail("보상 정보를 확인해 주세요.", out error);
                // Checks run on a normalized copy, and the caller's reward is left as it was.
                var normalized = MarketingSettingsDefaults.NormalizeReward(reward);
                // Each reward type accepts either its own quantity field or Amount. A coupon must
                // have an Amount from 1 to 1,000,000, and a product also needs a non-blank
                // ProductId. Any other reward type fails.
                var validAmount =
                    normalized.RewardType == "service-time" && Math.Max(normalized.ServiceTimeMinutes, normalized.Amount) > 0
                    || normalized.RewardType == "mileage" && Math.Max(normalized.MileageAmount, normalized.Amount) > 0
                    || normalized.RewardType == "product-mileage" && Math.Max(normalized.MileageAmount, normalized.Amount) > 0
                    || normalized.RewardType == "coupon" && normalized.Amount is > 0 and <= 1_000_000
                    || normalized.RewardType == "product"
                        && !string.IsNullOrWhiteSpace(normalized.ProductId)
                        && Math.Max(normalized.ProductCouponQuantity, normalized.Amount) > 0;
                if (!validAmount)
                    return Fail("보상 수량을 입력하고 상품 보상은 실제 상품에 연결해 주세요.", out error);
            }
            return true;
        }

        private static string Token(string? value, int length)
            => InputSecurity.NormalizeIdentifier(value, length, "").ToLowerInvariant();

        /// <summary>
        /// Assigning the message and returning false lets a caller write its failure as a single
        /// return statement.
        /// </summary>
        private static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }
    }
}
