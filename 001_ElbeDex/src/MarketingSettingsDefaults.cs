/*
 * Cleans marketing settings, reward payout history and privacy-consent history into bounded,
 * canonical snapshots, and builds the SHA-256 hashes that identify consent text and payouts.
 * Normalize is the entry point for settings: it sends each of the three game sections through a
 * list normalizer, then an event normalizer, then goal, criterion and reward normalizers. Free
 * text is trimmed and capped, numbers are clamped, blank ids are replaced with fresh GUIDs, and
 * duplicates are collapsed with the first occurrence kept. The payout and consent history
 * normalizers work the same way on their own records. Timestamps are rewritten in round-trip UTC
 * form so that the later sorts by ParseUtc compare real instants.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Stateless helpers. Every method returns a new snapshot or list built with `with` or a
/// constructor, and the caller's input is left as it was.
/// </summary>
public static class MarketingSettingsDefaults
{
    /// <summary>
    /// Applies to each of the three game sections, not only League of Legends, because all three
    /// are normalized through the same record types.
    /// </summary>
    public const int MaxLeagueOfLegendsEvents = 200;
    /// <summary>
    /// Reward ranks are kept within 1 to this value, so each event has at most ten rewards, one per
    /// rank.
    /// </summary>
    public const int MaxLeagueOfLegendsRewards = 10;
    public const int MaxLeagueOfLegendsGoalCriteria = 200;
    public const int MaxMarketingRewardPayouts = 10000;
    /// <summary>
    /// Cap on consent history entries, applied after collapsing to one record per member.
    /// </summary>
    public const int MaxMarketingPrivacyConsentRecords = 20000;
    public const int MaxMarketingPrivacyConsentTextLength = 12000;
    /// <summary>
    /// These two values are the only statuses NormalizePrivacyConsentRecord ever writes.
    /// </summary>
    public const string MarketingPrivacyConsentStatusGranted = "granted";
    public const string MarketingPrivacyConsentStatusRevoked = "revoked";
    /// <summary>
    /// Used when the configured title or body normalizes to blank, and as the title of any stored
    /// consent record that has none.
    /// </summary>
    public const string DefaultMarketingPrivacyConsentTitle = "개인정보수집동의";
    public const string DefaultMarketingPrivacyConsentContent =
        "이벤트 참여를 위한 개인정보 수집 및 이용 동의\r\n" +
        "\r\n" +
        "1. 수집 항목\r\n" +
        "회원 아이디, 회원명, 이용 PC 번호, 이벤트 참여 게임 종류, 게임 실행 및 종료 시각, 게임 플레이 결과, 이벤트 달성 여부, 보상 수령 및 쿠폰 사용 상태를 수집합니다.\r\n" +
        "\r\n" +
        "2. 이용 목적\r\n" +
        "게임 이벤트 참여 조건 확인, 참여 내역 표시, 보상 지급 가능 여부 판단, 이벤트 쿠폰 사용 처리, 부정 참여 방지 및 고객 문의 대응을 위해 이용합니다.\r\n" +
        "\r\n" +
        "3. 수집 및 처리 방식\r\n" +
        "동의 이후 클라이언트가 지원 게임의 실행 상태와 완료된 게임 기록을 확인합니다. 동의 이전의 게임 기록은 이벤트 달성 판단에 사용하지 않습니다.\r\n" +
        "\r\n" +
        "4. 보관 및 삭제\r\n" +
        "클라이언트에 저장된 참여 정보는 이벤트 표시 및 보상 수령 확인을 위해 보관합니다. 설정 탭에서 동의를 해제하면 추가 수집이 중단되고 이벤트 참여 화면은 숨겨집니다. 이미 지급된 보상 이력은 1회 지급 등 이벤트 보상 규칙 확인과 중복 지급 방지를 위해 보관됩니다.\r\n" +
        "\r\n" +
        "5. 동의 거부 안내\r\n" +
        "개인정보수집동의는 선택 사항입니다. 동의하지 않아도 PC 이용은 가능하지만, 게임 정보 수집이 중단되므로 이벤트 참여, 참여 내역 표시, 보상 수령, 이벤트 쿠폰 사용은 제한됩니다.\r\n" +
        "\r\n" +
        "위 내용을 모두 확인했으며 게임 이벤트 참여를 위한 개인정보 수집 및 이용에 동의합니다.";
    /// <summary>
    /// Private limits shared by the normalizers below. MaxGoalValue also bounds payout limit
    /// counts, criterion targets and occurrence indexes, and MaxRewardAmount bounds every money,
    /// quantity and minutes field.
    /// </summary>
    private const int MaxTitleLength = 100;
    private const int MaxDescriptionLength = 1000;
    private const int MaxRewardNameLength = 120;
    private const int MaxGoalValue = 100000;
    private const int MaxRewardAmount = 10000000;

    /// <summary>
    /// All three game sections start with no events, and consent starts with the default title and
    /// text and an empty update time.
    /// </summary>
    public static MarketingSettingsSnapshot CreateDefaultSettings()
    {
        return new MarketingSettingsSnapshot(
            new LeagueOfLegendsMarketingSettingsSnapshot(false, null),
            new LeagueOfLegendsMarketingSettingsSnapshot(false, null),
            new LeagueOfLegendsMarketingSettingsSnapshot(false, null),
            CreateDefaultPrivacyConsentSettings());
    }

    /// <summary>
    /// A null input gives the full default settings. Otherwise only the four sections are replaced,
    /// so any other properties on the snapshot pass through `with` unchanged.
    /// </summary>
    public static MarketingSettingsSnapshot Normalize(MarketingSettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return CreateDefaultSettings();
        }

        return settings with
        {
            LeagueOfLegends = NormalizeLeagueOfLegends(settings.LeagueOfLegends),
            Valorant = NormalizeValorant(settings.Valorant),
            PubgBattlegrounds = NormalizePubgBattlegrounds(settings.PubgBattlegrounds),
            PrivacyConsent = NormalizePrivacyConsentSettings(settings.PrivacyConsent)
        };
    }

    /// <summary>
    /// UpdatedAtUtc stays empty on purpose, because NormalizePrivacyConsentSettings leaves a blank
    /// time blank instead of stamping the current time.
    /// </summary>
    public static MarketingPrivacyConsentSettingsSnapshot CreateDefaultPrivacyConsentSettings()
        => new(DefaultMarketingPrivacyConsentTitle, DefaultMarketingPrivacyConsentContent, string.Empty);

    /// <summary>
    /// If the title or content comes out blank after cleaning, the default is used for that part
    /// alone. A custom title can therefore sit alongside the default content.
    /// </summary>
    public static MarketingPrivacyConsentSettingsSnapshot NormalizePrivacyConsentSettings(
        MarketingPrivacyConsentSettingsSnapshot? settings)
    {
        settings ??= CreateDefaultPrivacyConsentSettings();
        var title = InputSecurity.NormalizePlainText(settings.Title, MaxTitleLength, false);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = DefaultMarketingPrivacyConsentTitle;
        }

        // Content may hold line breaks and up to 12000 characters, while the title is one line of
        // up to 100.
        var content = InputSecurity.NormalizePlainText(
            settings.Content,
            MaxMarketingPrivacyConsentTextLength,
            allowLineBreaks: true);
        if (string.IsNullOrWhiteSpace(content))
        {
            content = DefaultMarketingPrivacyConsentContent;
        }

        // The blank check is needed because NormalizeUtcTimestampText turns unparseable input,
        // including empty text, into the current time. Without it an unset update time would look
        // freshly set.
        var updatedAtUtc = string.IsNullOrWhiteSpace(settings.UpdatedAtUtc)
            ? string.Empty
            : NormalizeUtcTimestampText(settings.UpdatedAtUtc);

        return new MarketingPrivacyConsentSettingsSnapshot(title, content, updatedAtUtc);
    }

    /// <summary>
    /// Each event is normalized first, and only then are events with blank titles dropped. Order is
    /// kept, so the first 200 surviving events are retained and the rest are discarded.
    /// </summary>
    public static LeagueOfLegendsMarketingSettingsSnapshot NormalizeLeagueOfLegends(
        LeagueOfLegendsMarketingSettingsSnapshot? settings)
    {
        settings ??= new LeagueOfLegendsMarketingSettingsSnapshot(false, null);
        var normalizedEvents = (settings.Events ?? Array.Empty<LeagueOfLegendsMarketingEventSnapshot>())
            .Select(NormalizeLeagueOfLegendsEvent)
            .Where(item => !string.IsNullOrWhiteSpace(item.MissionTitle))
            .Take(MaxLeagueOfLegendsEvents)
            .ToList();

        // Only Events is replaced; every other field of the section snapshot is carried over by
        // `with`.
        return settings with { Events = normalizedEvents };
    }

    /// <summary>
    /// Rewrites one event field by field. Fields not listed in the `with` block are kept as given.
    /// </summary>
    public static LeagueOfLegendsMarketingEventSnapshot NormalizeLeagueOfLegendsEvent(
        LeagueOfLegendsMarketingEventSnapshot item)
    {
        // A blank or rejected id gets a new 32-hex-digit GUID. The id is only stable once the
        // normalized result is stored, because normalizing the same unsaved input twice gives two
        // different ids.
        var eventId = InputSecurity.NormalizeIdentifier(item.EventId, 80, "");
        if (string.IsNullOrWhiteSpace(eventId))
        {
            eventId = Guid.NewGuid().ToString("N");
        }

        return item with
        {
            EventId = eventId,
            GameMode = LeagueOfLegendsMarketingGameModes.Normalize(item.GameMode),
            MissionType = MarketingMissionTypes.Normalize(item.MissionType),
            RewardReceiveMode = MarketingRewardReceiveModes.Normalize(item.RewardReceiveMode),
            RewardPayoutLimitCount = Math.Clamp(item.RewardPayoutLimitCount, 0, MaxGoalValue),
            MissionTitle = InputSecurity.NormalizePlainText(item.MissionTitle, MaxTitleLength, false),
            MissionDescription = InputSecurity.NormalizePlainText(item.MissionDescription, MaxDescriptionLength, true),
            StartsAtLocal = NormalizeLocalDateText(item.StartsAtLocal),
            EndsAtLocal = NormalizeLocalDateText(item.EndsAtLocal),
            Goals = NormalizeLeagueOfLegendsGoals(item.Goals),
            Rewards = NormalizeRewards(item.Rewards),
            GameMission = GameMissionDefaults.Normalize(item.GameMission, "league-of-legends")
        };
    }

    /// <summary>
    /// Same pipeline as NormalizeLeagueOfLegends, but it uses the Valorant event normalizer. It
    /// still shares the League of Legends record types and the 200-event cap.
    /// </summary>
    public static LeagueOfLegendsMarketingSettingsSnapshot NormalizeValorant(
        LeagueOfLegendsMarketingSettingsSnapshot? settings)
    {
        settings ??= new LeagueOfLegendsMarketingSettingsSnapshot(false, null);
        var normalizedEvents = (settings.Events ?? Array.Empty<LeagueOfLegendsMarketingEventSnapshot>())
            .Select(NormalizeValorantEvent)
            .Where(item => !string.IsNullOrWhiteSpace(item.MissionTitle))
            .Take(MaxLeagueOfLegendsEvents)
            .ToList();

        return settings with { Events = normalizedEvents };
    }

    /// <summary>
    /// Differs from the League of Legends version only in the game-mode normalizer, the goal
    /// normalizer and the "valorant" mission key.
    /// </summary>
    public static LeagueOfLegendsMarketingEventSnapshot NormalizeValorantEvent(
        LeagueOfLegendsMarketingEventSnapshot item)
    {
        var eventId = InputSecurity.NormalizeIdentifier(item.EventId, 80, "");
        if (string.IsNullOrWhiteSpace(eventId))
        {
            eventId = Guid.NewGuid().ToString("N");
        }

        return item with
        {
            EventId = eventId,
            GameMode = ValorantMarketingGameModes.Normalize(item.GameMode),
            MissionType = MarketingMissionTypes.Normalize(item.MissionType),
            RewardReceiveMode = MarketingRewardReceiveModes.Normalize(item.RewardReceiveMode),
            RewardPayoutLimitCount = Math.Clamp(item.RewardPayoutLimitCount, 0, MaxGoalValue),
            MissionTitle = InputSecurity.NormalizePlainText(item.MissionTitle, MaxTitleLength, false),
            MissionDescription = InputSecurity.NormalizePlainText(item.MissionDescription, MaxDescriptionLength, true),
            StartsAtLocal = NormalizeLocalDateText(item.StartsAtLocal),
            EndsAtLocal = NormalizeLocalDateText(item.EndsAtLocal),
            Goals = NormalizeValorantGoals(item.Goals),
            Rewards = NormalizeRewards(item.Rewards),
            GameMission = GameMissionDefaults.Normalize(item.GameMission, "valorant")
        };
    }

    /// <summary>
    /// Same pipeline as the other two games, but it routes each event through the PUBG event
    /// normalizer.
    /// </summary>
    public static LeagueOfLegendsMarketingSettingsSnapshot NormalizePubgBattlegrounds(
        LeagueOfLegendsMarketingSettingsSnapshot? settings)
    {
        settings ??= new LeagueOfLegendsMarketingSettingsSnapshot(false, null);
        var normalizedEvents = (settings.Events ?? Array.Empty<LeagueOfLegendsMarketingEventSnapshot>())
            .Select(NormalizePubgBattlegroundsEvent)
            .Where(item => !string.IsNullOrWhiteSpace(item.MissionTitle))
            .Take(MaxLeagueOfLegendsEvents)
            .ToList();

        return settings with { Events = normalizedEvents };
    }

    /// <summary>
    /// Differs from the other two game versions only in the game-mode normalizer, the goal
    /// normalizer and the "pubg-battlegrounds" mission key.
    /// </summary>
    public static LeagueOfLegendsMarketingEventSnapshot NormalizePubgBattlegroundsEvent(
        LeagueOfLegendsMarketingEventSnapshot item)
    {
        var eventId = InputSecurity.NormalizeIdentifier(item.EventId, 80, "");
        if (string.IsNullOrWhiteSpace(eventId))
        {
            eventId = Guid.NewGuid().ToString("N");
        }

        return item with
        {
            EventId = eventId,
            GameMode = PubgMarketingGameModes.Normalize(item.GameMode),
            MissionType = MarketingMissionTypes.Normalize(item.MissionType),
            RewardReceiveMode = MarketingRewardReceiveModes.Normalize(item.RewardReceiveMode),
            RewardPayoutLimitCount = Math.Clamp(item.RewardPayoutLimitCount, 0, MaxGoalValue),
            MissionTitle = InputSecurity.NormalizePlainText(item.MissionTitle, MaxTitleLength, false),
            MissionDescription = InputSecurity.NormalizePlainText(item.MissionDescription, MaxDescriptionLength, true),
            StartsAtLocal = NormalizeLocalDateText(item.StartsAtLocal),
            EndsAtLocal = NormalizeLocalDateText(item.EndsAtLocal),
            Goals = NormalizePubgBattlegroundsGoals(item.Goals),
            Rewards = NormalizeRewards(item.Rewards),
            GameMission = GameMissionDefaults.Normalize(item.GameMission, "pubg-battlegrounds")
        };
    }

    /// <summary>
    /// Clamps each fixed target into 0 to 100000 and cleans the criteria list. For example,
    /// TargetKills of -3 becomes 0, and a RequiredAchievedGameCount of 0 becomes 1.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalSnapshot NormalizeLeagueOfLegendsGoals(
        LeagueOfLegendsMarketingGoalSnapshot? goals)
    {
        // A missing goal block becomes an all-zero default whose required game count is already 1,
        // so the clamps below leave it unchanged.
        goals ??= new LeagueOfLegendsMarketingGoalSnapshot(0, 0, 0, 0, 0, true, null, 1, "target");

        return goals with
        {
            TargetWinStreak = ClampGoal(goals.TargetWinStreak),
            TargetKills = ClampGoal(goals.TargetKills),
            TargetAssists = ClampGoal(goals.TargetAssists),
            TargetVisionScore = ClampGoal(goals.TargetVisionScore),
            TargetPlayMinutes = ClampGoal(goals.TargetPlayMinutes),
            Criteria = NormalizeLeagueOfLegendsGoalCriteria(goals.Criteria),
            RequiredAchievedGameCount = Math.Clamp(goals.RequiredAchievedGameCount, 1, MaxGoalValue),
            RequiredAchievedGameCountMode = LeagueOfLegendsMarketingGoalCountModes.Normalize(goals.RequiredAchievedGameCountMode)
        };
    }

    /// <summary>
    /// Identical to the League of Legends goal normalizer except that it uses Valorant criteria.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalSnapshot NormalizeValorantGoals(
        LeagueOfLegendsMarketingGoalSnapshot? goals)
    {
        goals ??= new LeagueOfLegendsMarketingGoalSnapshot(0, 0, 0, 0, 0, true, null, 1, "target");

        return goals with
        {
            TargetWinStreak = ClampGoal(goals.TargetWinStreak),
            TargetKills = ClampGoal(goals.TargetKills),
            TargetAssists = ClampGoal(goals.TargetAssists),
            TargetVisionScore = ClampGoal(goals.TargetVisionScore),
            TargetPlayMinutes = ClampGoal(goals.TargetPlayMinutes),
            Criteria = NormalizeValorantGoalCriteria(goals.Criteria),
            RequiredAchievedGameCount = Math.Clamp(goals.RequiredAchievedGameCount, 1, MaxGoalValue),
            RequiredAchievedGameCountMode = LeagueOfLegendsMarketingGoalCountModes.Normalize(goals.RequiredAchievedGameCountMode)
        };
    }

    /// <summary>
    /// Identical to the other goal normalizers except that it uses PUBG criteria.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalSnapshot NormalizePubgBattlegroundsGoals(
        LeagueOfLegendsMarketingGoalSnapshot? goals)
    {
        goals ??= new LeagueOfLegendsMarketingGoalSnapshot(0, 0, 0, 0, 0, true, null, 1, "target");

        return goals with
        {
            TargetWinStreak = ClampGoal(goals.TargetWinStreak),
            TargetKills = ClampGoal(goals.TargetKills),
            TargetAssists = ClampGoal(goals.TargetAssists),
            TargetVisionScore = ClampGoal(goals.TargetVisionScore),
            TargetPlayMinutes = ClampGoal(goals.TargetPlayMinutes),
            Criteria = NormalizePubgBattlegroundsGoalCriteria(goals.Criteria),
            RequiredAchievedGameCount = Math.Clamp(goals.RequiredAchievedGameCount, 1, MaxGoalValue),
            RequiredAchievedGameCountMode = LeagueOfLegendsMarketingGoalCountModes.Normalize(goals.RequiredAchievedGameCountMode)
        };
    }

    /// <summary>
    /// Criteria whose metric normalizes to blank are dropped. Duplicate metrics, compared without
    /// regard to case, keep only their first occurrence, and at most 200 remain. For example,
    /// ["kills" 5, "KILLS" 9] keeps only the target of 5.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingGoalCriterionSnapshot> NormalizeLeagueOfLegendsGoalCriteria(
        IEnumerable<LeagueOfLegendsMarketingGoalCriterionSnapshot>? criteria)
    {
        return (criteria ?? Array.Empty<LeagueOfLegendsMarketingGoalCriterionSnapshot>())
            .Select(NormalizeLeagueOfLegendsGoalCriterion)
            .Where(item => !string.IsNullOrWhiteSpace(item.Metric))
            .GroupBy(item => item.Metric, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(MaxLeagueOfLegendsGoalCriteria)
            .ToList();
    }

    /// <summary>
    /// The target value is always clamped to 0 to 100000. Target text is kept only when the
    /// metric's definition says its value type is text; otherwise it becomes empty.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalCriterionSnapshot NormalizeLeagueOfLegendsGoalCriterion(
        LeagueOfLegendsMarketingGoalCriterionSnapshot criterion)
    {
        var metric = LeagueOfLegendsMarketingGoalMetrics.Normalize(criterion.Metric);
        var definition = LeagueOfLegendsMarketingGoalMetrics.FindDefinition(metric);
        // The champion-name metric gets a 4096-character limit instead of 120, so that a long list
        // of selected champions survives before it is parsed.
        var targetText = definition is not null && string.Equals(definition.ValueType, "text", StringComparison.OrdinalIgnoreCase)
            ? InputSecurity.NormalizePlainText(
                criterion.TargetText,
                string.Equals(metric, "champion-name", StringComparison.OrdinalIgnoreCase) ? 4096 : MaxRewardNameLength,
                false)
            : string.Empty;

        // The champion selection is parsed and then formatted again through the catalog, so it is
        // stored in the catalog's own format rather than as the raw text that was entered.
        if (string.Equals(metric, "champion-name", StringComparison.OrdinalIgnoreCase))
        {
            var selectedChampions = LeagueOfLegendsMarketingChampionCatalog.ParseSelectedIds(targetText);
            targetText = LeagueOfLegendsMarketingChampionCatalog.FormatSelectedIds(selectedChampions);
        }

        return new LeagueOfLegendsMarketingGoalCriterionSnapshot(
            metric,
            Math.Clamp(criterion.TargetValue, 0d, MaxGoalValue),
            targetText);
    }

    /// <summary>
    /// Same dedupe-and-cap pipeline as the League of Legends criteria, using the Valorant criterion
    /// normalizer.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingGoalCriterionSnapshot> NormalizeValorantGoalCriteria(
        IEnumerable<LeagueOfLegendsMarketingGoalCriterionSnapshot>? criteria)
    {
        return (criteria ?? Array.Empty<LeagueOfLegendsMarketingGoalCriterionSnapshot>())
            .Select(NormalizeValorantGoalCriterion)
            .Where(item => !string.IsNullOrWhiteSpace(item.Metric))
            .GroupBy(item => item.Metric, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(MaxLeagueOfLegendsGoalCriteria)
            .ToList();
    }

    /// <summary>
    /// Same as the League of Legends criterion normalizer, but without the champion-name handling
    /// and using Valorant metric definitions.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalCriterionSnapshot NormalizeValorantGoalCriterion(
        LeagueOfLegendsMarketingGoalCriterionSnapshot criterion)
    {
        var metric = ValorantMarketingGoalMetrics.Normalize(criterion.Metric);
        var definition = ValorantMarketingGoalMetrics.FindDefinition(metric);
        return new LeagueOfLegendsMarketingGoalCriterionSnapshot(
            metric,
            Math.Clamp(criterion.TargetValue, 0d, MaxGoalValue),
            definition is not null && string.Equals(definition.ValueType, "text", StringComparison.OrdinalIgnoreCase)
                ? InputSecurity.NormalizePlainText(criterion.TargetText, MaxRewardNameLength, false)
                : string.Empty);
    }

    /// <summary>
    /// Same dedupe-and-cap pipeline, using the PUBG criterion normalizer.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingGoalCriterionSnapshot> NormalizePubgBattlegroundsGoalCriteria(
        IEnumerable<LeagueOfLegendsMarketingGoalCriterionSnapshot>? criteria)
    {
        return (criteria ?? Array.Empty<LeagueOfLegendsMarketingGoalCriterionSnapshot>())
            .Select(NormalizePubgBattlegroundsGoalCriterion)
            .Where(item => !string.IsNullOrWhiteSpace(item.Metric))
            .GroupBy(item => item.Metric, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(MaxLeagueOfLegendsGoalCriteria)
            .ToList();
    }

    /// <summary>
    /// Same as the Valorant criterion normalizer, but using PUBG metric definitions.
    /// </summary>
    public static LeagueOfLegendsMarketingGoalCriterionSnapshot NormalizePubgBattlegroundsGoalCriterion(
        LeagueOfLegendsMarketingGoalCriterionSnapshot criterion)
    {
        var metric = PubgMarketingGoalMetrics.Normalize(criterion.Metric);
        var definition = PubgMarketingGoalMetrics.FindDefinition(metric);
        return new LeagueOfLegendsMarketingGoalCriterionSnapshot(
            metric,
            Math.Clamp(criterion.TargetValue, 0d, MaxGoalValue),
            definition is not null && string.Equals(definition.ValueType, "text", StringComparison.OrdinalIgnoreCase)
                ? InputSecurity.NormalizePlainText(criterion.TargetText, MaxRewardNameLength, false)
                : string.Empty);
    }

    /// <summary>
    /// NormalizeReward has already clamped ranks into 1 to 10, so out-of-range ranks merge with
    /// rank 1 or rank 10 instead of being filtered out. Input ranks [0, 1, 12] become [1, 1, 10],
    /// which keeps the first rank-1 reward (the one that was 0) and the rank-10 reward, sorted by
    /// rank.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> NormalizeRewards(
        IEnumerable<LeagueOfLegendsMarketingRewardSnapshot>? rewards)
    {
        return (rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>())
            .Select(NormalizeReward)
            .Where(reward => reward.Rank is >= 1 and <= MaxLeagueOfLegendsRewards)
            .GroupBy(reward => reward.Rank)
            .Select(group => group.First())
            .OrderBy(reward => reward.Rank)
            .Take(MaxLeagueOfLegendsRewards)
            .ToList();
    }

    /// <summary>
    /// Member and guest time minutes are folded into ServiceTimeMinutes and then zeroed, so a
    /// normalized reward carries time only as service time and is always marked GrantAsService.
    /// </summary>
    public static LeagueOfLegendsMarketingRewardSnapshot NormalizeReward(
        LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        var productCouponName = InputSecurity.NormalizePlainText(reward.ProductCouponName, MaxRewardNameLength, false);
        var productName = InputSecurity.NormalizePlainText(reward.ProductName, MaxRewardNameLength, false);
        // A blank product name falls back to the cleaned coupon name.
        if (string.IsNullOrWhiteSpace(productName))
        {
            productName = productCouponName;
        }

        var rewardType = MarketingRewardTypes.Normalize(reward.RewardType);
        // The larger of the two time fields is taken, not their sum. For example, member 30 and
        // guest 60 give 60, and with ServiceTimeMinutes 0 the service time becomes 60.
        var minutes = Math.Max(reward.MemberTimeCouponMinutes, reward.GuestTimeChargeMinutes);
        var serviceTimeMinutes = Math.Max(reward.ServiceTimeMinutes, minutes);
        var amount = Math.Clamp(reward.Amount, 0, MaxRewardAmount);
        // For service-time rewards, Amount also counts as minutes. Continuing the example, Amount
        // 90 raises the service time from 60 to 90.
        if (string.Equals(rewardType, "service-time", StringComparison.OrdinalIgnoreCase))
        {
            serviceTimeMinutes = Math.Max(serviceTimeMinutes, amount);
        }

        // The rank clamp here is what makes the rank filter in NormalizeRewards always pass.
        return reward with
        {
            Rank = Math.Clamp(reward.Rank, 1, MaxLeagueOfLegendsRewards),
            RewardType = rewardType,
            RewardName = InputSecurity.NormalizePlainText(reward.RewardName, MaxRewardNameLength, false),
            Amount = amount,
            ProductCouponId = InputSecurity.NormalizeIdentifier(reward.ProductCouponId, 80, ""),
            ProductCouponName = productCouponName,
            ProductCouponQuantity = Math.Clamp(reward.ProductCouponQuantity, 0, MaxRewardAmount),
            MemberTimeCouponMinutes = 0,
            GuestTimeChargeMinutes = 0,
            MileageAmount = Math.Clamp(reward.MileageAmount, 0, MaxRewardAmount),
            ServiceTimeMinutes = Math.Clamp(serviceTimeMinutes, 0, MaxRewardAmount),
            GrantAsService = true,
            ProductId = InputSecurity.NormalizeIdentifier(reward.ProductId, 80, ""),
            ProductName = productName,
            ProductUnitPrice = Math.Clamp(reward.ProductUnitPrice, 0, MaxRewardAmount)
        };
    }

    /// <summary>
    /// Cleans every payout and drops those without a key or member, or without both an event id and
    /// an event title. Duplicate payout keys, compared without regard to case, keep the first in
    /// input order. The list is sorted newest grant first, with ties ordered by key.
    /// </summary>
    public static MarketingRewardPayoutHistorySnapshot NormalizePayoutHistory(
        MarketingRewardPayoutHistorySnapshot? history)
    {
        var normalized = (history?.Payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>())
            .Select(NormalizePayout)
            .Where(item => !string.IsNullOrWhiteSpace(item.PayoutKey) &&
                           !string.IsNullOrWhiteSpace(item.MemberId) &&
                           (!string.IsNullOrWhiteSpace(item.EventId) || !string.IsNullOrWhiteSpace(item.EventTitle)))
            .GroupBy(item => item.PayoutKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => ParseUtc(item.GrantedAtUtc))
            .ThenBy(item => item.PayoutKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new MarketingRewardPayoutHistorySnapshot(normalized);
    }

    /// <summary>
    /// Produces a canonical payout. A blank PayoutKey is replaced with a deterministic hash, so
    /// that re-importing the same reward without a key still collapses in NormalizePayoutHistory.
    /// </summary>
    public static MarketingRewardPayoutSnapshot NormalizePayout(MarketingRewardPayoutSnapshot payout)
    {
        var payoutId = InputSecurity.NormalizeIdentifier(payout.PayoutId, 80, "");
        if (string.IsNullOrWhiteSpace(payoutId))
        {
            payoutId = Guid.NewGuid().ToString("N");
        }

        // The key is treated as free text up to 220 characters, not as an identifier, so
        // separators such as the colon in generated keys are kept.
        var payoutKey = InputSecurity.NormalizePlainText(payout.PayoutKey, 220, false).Trim();
        var rewardType = MarketingRewardTypes.Normalize(payout.RewardType);
        var gameKind = MarketingGameKinds.Normalize(payout.GameKind);
        var eventId = InputSecurity.NormalizeIdentifier(payout.EventId, 80, "");
        var memberId = InputSecurity.NormalizeMemberIdentifier(payout.MemberId, 80, "");
        var productName = InputSecurity.NormalizePlainText(payout.ProductName, MaxRewardNameLength, false);
        var rewardName = InputSecurity.NormalizePlainText(payout.RewardName, MaxRewardNameLength, false);
        // Product payouts with no product name borrow the reward name, which also feeds the
        // fallback key below.
        if (string.Equals(rewardType, "product", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(productName))
        {
            productName = rewardName;
        }

        var productId = InputSecurity.NormalizeIdentifier(payout.ProductId, 80, "");
        var amount = Math.Clamp(payout.Amount, 0, MaxRewardAmount);
        var quantity = Math.Clamp(payout.Quantity, 0, MaxRewardAmount);
        var serviceTimeMinutes = Math.Clamp(payout.ServiceTimeMinutes, 0, MaxRewardAmount);
        var mileageAmount = Math.Clamp(payout.MileageAmount, 0, MaxRewardAmount);
        // Rank may be 0 here, unlike in NormalizeReward. The fallback key raises a 0 rank to 1.
        var rewardRank = Math.Clamp(payout.RewardRank, 0, MaxLeagueOfLegendsRewards);
        var rewardOccurrenceIndex = Math.Clamp(payout.RewardOccurrenceIndex, 0, MaxGoalValue);
        var couponId = InputSecurity.NormalizeIdentifier(payout.CouponId, 80, "");
        // The key is built only from values that have already been cleaned above, so the same raw
        // payout always yields the same fallback key.
        if (string.IsNullOrWhiteSpace(payoutKey))
        {
            payoutKey = BuildFallbackMarketingRewardPayoutKey(
                payoutId,
                gameKind,
                eventId,
                memberId,
                rewardType,
                rewardName,
                amount,
                quantity,
                productId,
                productName,
                serviceTimeMinutes,
                mileageAmount,
                rewardRank,
                rewardOccurrenceIndex,
                couponId);
        }

        return payout with
        {
            SourceMatchId = InputSecurity.NormalizeIdentifier(payout.SourceMatchId, 160, ""),
            PayoutId = payoutId,
            PayoutKey = payoutKey,
            GameKind = gameKind,
            EventId = eventId,
            EventTitle = InputSecurity.NormalizePlainText(payout.EventTitle, MaxTitleLength, false),
            MemberId = memberId,
            MemberName = InputSecurity.NormalizePlainText(payout.MemberName, 80, false),
            PcNumber = InputSecurity.NormalizePlainText(payout.PcNumber, 40, false),
            RewardType = rewardType,
            RewardName = rewardName,
            Amount = amount,
            Quantity = quantity,
            ProductId = productId,
            ProductName = productName,
            ServiceTimeMinutes = serviceTimeMinutes,
            MileageAmount = mileageAmount,
            RewardRank = rewardRank,
            RewardOccurrenceIndex = rewardOccurrenceIndex,
            SourceDataId = InputSecurity.NormalizeIdentifier(payout.SourceDataId, MaxRewardNameLength, ""),
            GrantedAtUtc = NormalizeUtcTimestampText(payout.GrantedAtUtc),
            Status = InputSecurity.NormalizeIdentifier(payout.Status, 40, "granted"),
            Detail = InputSecurity.NormalizePlainText(payout.Detail, MaxDescriptionLength, true),
            MessageId = InputSecurity.NormalizeIdentifier(payout.MessageId, 80, ""),
            OperationLogId = InputSecurity.NormalizeIdentifier(payout.OperationLogId, 80, ""),
            CouponId = couponId,
            MileageLogId = InputSecurity.NormalizeIdentifier(payout.MileageLogId, 80, "")
        };
    }

    /// <summary>
    /// Keeps one record per member: the one with the latest activity time, meaning the revoke time
    /// if there is one and otherwise the consent time, with ties going to the later consent. The
    /// survivors are ordered newest activity first, then by member id, and capped at 20000.
    /// </summary>
    public static MarketingPrivacyConsentHistorySnapshot NormalizePrivacyConsentHistory(
        MarketingPrivacyConsentHistorySnapshot? history)
    {
        var normalized = (history?.Records ?? Array.Empty<MarketingPrivacyConsentRecordSnapshot>())
            .Select(NormalizePrivacyConsentRecord)
            .Where(@record => !string.IsNullOrWhiteSpace(@record.MemberId) &&
                              !string.IsNullOrWhiteSpace(@record.ConsentedAtUtc))
            .GroupBy(@record => @record.MemberId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(@record => ParseUtc(FirstNonEmpty(@record.RevokedAtUtc, @record.ConsentedAtUtc)))
                .ThenByDescending(@record => ParseUtc(@record.ConsentedAtUtc))
                .First())
            .OrderByDescending(@record => ParseUtc(FirstNonEmpty(@record.RevokedAtUtc, @record.ConsentedAtUtc)))
            .ThenBy(@record => @record.MemberId, StringComparer.OrdinalIgnoreCase)
            .Take(MaxMarketingPrivacyConsentRecords)
            .ToList();

        return new MarketingPrivacyConsentHistorySnapshot(normalized);
    }

    /// <summary>
    /// Builds a fresh record from cleaned fields instead of using `with`, so only the nine listed
    /// values survive normalization.
    /// </summary>
    public static MarketingPrivacyConsentRecordSnapshot NormalizePrivacyConsentRecord(
        MarketingPrivacyConsentRecordSnapshot @record)
    {
        var consentId = InputSecurity.NormalizeIdentifier(@record.ConsentId, 80, "");
        if (string.IsNullOrWhiteSpace(consentId))
        {
            consentId = Guid.NewGuid().ToString("N");
        }

        var memberId = InputSecurity.NormalizeMemberIdentifier(@record.MemberId, 80, "");
        var memberName = InputSecurity.NormalizePlainText(@record.MemberName, 80, false);
        var pcNumber = InputSecurity.NormalizePlainText(@record.PcNumber, 40, false);
        var title = InputSecurity.NormalizePlainText(@record.ConsentTitle, MaxTitleLength, false);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = DefaultMarketingPrivacyConsentTitle;
        }

        var contentHash = InputSecurity.NormalizeIdentifier(@record.ConsentContentHash, 128, "");
        var consentedAtUtc = NormalizeUtcTimestampText(@record.ConsentedAtUtc);
        // As with the settings update time, a blank revoke time must stay blank. Otherwise
        // NormalizeUtcTimestampText would stamp it with the current time and mark the record
        // revoked.
        var revokedAtUtc = string.IsNullOrWhiteSpace(@record.RevokedAtUtc)
            ? string.Empty
            : NormalizeUtcTimestampText(@record.RevokedAtUtc);
        var status = InputSecurity.NormalizeIdentifier(@record.Status, 40, MarketingPrivacyConsentStatusGranted)
            .ToLowerInvariant();
        // A revoke time always wins over the stated status. A record whose status is "GRANTED" but
        // which has a RevokedAtUtc becomes "revoked", and any status other than "revoked" with no
        // revoke time becomes "granted".
        status = status == MarketingPrivacyConsentStatusRevoked || !string.IsNullOrWhiteSpace(revokedAtUtc)
            ? MarketingPrivacyConsentStatusRevoked
            : MarketingPrivacyConsentStatusGranted;

        return new MarketingPrivacyConsentRecordSnapshot(
            consentId,
            memberId,
            memberName,
            pcNumber,
            title,
            contentHash,
            consentedAtUtc,
            revokedAtUtc,
            status);
    }

    /// <summary>
    /// The text is normalized first, so a blank title or blank content hashes as the default text
    /// and trivial whitespace differences hash the same. The result is 64 lowercase hex characters.
    /// </summary>
    public static string CreateMarketingPrivacyConsentContentHash(string? title, string? content)
    {
        var normalized = NormalizePrivacyConsentSettings(new MarketingPrivacyConsentSettingsSnapshot(
            title ?? string.Empty,
            content ?? string.Empty,
            string.Empty));
        // The newline keeps the boundary between title and content, so moving text from one to the
        // other changes the hash.
        var payload = $"{normalized.Title}\n{normalized.Content}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Joins the identifying fields with "|" and hashes them, keeping 32 of the 64 hex characters.
    /// For example, "m1|lol|e1|1|1|mileage|500" hashes to a key of the form "marketing-reward:"
    /// followed by 32 hex characters.
    /// </summary>
    private static string BuildFallbackMarketingRewardPayoutKey(
        string payoutId,
        string gameKind,
        string eventId,
        string memberId,
        string rewardType,
        string rewardName,
        int amount,
        int quantity,
        string productId,
        string productName,
        int serviceTimeMinutes,
        int mileageAmount,
        int rewardRank,
        int rewardOccurrenceIndex,
        string couponId)
    {
        // The value part depends on the reward type. Product rewards use the first non-blank of
        // coupon id, product id, product name, reward name and payout id. Mileage types use the
        // mileage amount, and every other type uses the service minutes.
        var valueText = rewardType switch
        {
            "product" => FirstNonEmpty(couponId, productId, productName, rewardName, payoutId),
            "mileage" or "product-mileage" => mileageAmount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => serviceTimeMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        if (string.IsNullOrWhiteSpace(valueText))
        {
            valueText = amount > 0
                ? amount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : quantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Occurrence index and rank are raised to at least 1, so a 0 and a 1 in either field
        // produce the same key.
        var payload = string.Join("|",
            memberId,
            gameKind,
            eventId,
            Math.Max(1, rewardOccurrenceIndex).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Math.Max(1, rewardRank).ToString(System.Globalization.CultureInfo.InvariantCulture),
            rewardType,
            valueText);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        return $"marketing-reward:{hash[..32]}";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if there
    /// is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static int ClampGoal(int value)
    {
        return Math.Clamp(value, 0, MaxGoalValue);
    }

    /// <summary>
    /// Parseable text is reduced to a date-only yyyy-MM-dd string, so any time of day is dropped.
    /// Unparseable text is kept as plain text of up to 30 characters instead of being rejected.
    /// </summary>
    private static string NormalizeLocalDateText(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (DateTime.TryParse(normalized, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        return InputSecurity.NormalizePlainText(normalized, 30, false);
    }

    /// <summary>
    /// Parseable input is converted to UTC and written in round-trip "O" form ending in Z. Null,
    /// empty or unparseable input yields the current UTC time, which is why callers guard optional
    /// fields before calling it.
    /// </summary>
    private static string NormalizeUtcTimestampText(string? value)
    {
        if (!DateTimeOffset.TryParse(
                value ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }

        return parsed.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unparseable or missing values return DateTime.MinValue, so they sort last in the descending
    /// orders used by the history normalizers.
    /// </summary>
    private static DateTime ParseUtc(string? value)
    {
        if (!DateTimeOffset.TryParse(
                value ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return DateTime.MinValue;
        }

        return parsed.UtcDateTime;
    }
}
