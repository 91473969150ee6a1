/*
 * Builds the per-game marketing-event tabs shown to a client member. GetActiveEvents turns the
 * enabled settings into events normalized for one game kind that are active on the local date,
 * ordered by end date. Each Build*Tab method keeps the member's snapshots, extracts match metrics
 * in end-time order, and passes up to six events through BuildEventProgress. BuildEventProgress
 * removes duplicate matches and hands events that have a GameMission to the game-mission path. For
 * other events it counts qualifying games into completed occurrences, under cumulative or
 * consecutive goals and once or repeat reward modes. All members are static and share no mutable
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    /// <summary>
    /// Only the first six events of the list passed to a tab get progress items, but the tab status
    /// text still receives the full event count.
    /// </summary>
    private const int MaxVisibleEventsPerGame = 6;
    /// <summary>
    /// The PUBG tab keeps at most this many game records, newest first.
    /// </summary>
    private const int MaxVisibleGameRecordsPerGame = 5;
    public const int GameDetailRetentionDays = 40;

    /// <summary>
    /// Events with no parseable end date sort last and events with no start date sort first among
    /// ties. Remaining ties fall back to the mission title, compared case-insensitively in the
    /// current culture.
    /// </summary>
    public static IReadOnlyList<LeagueOfLegendsMarketingEventSnapshot> GetActiveEvents(
        LeagueOfLegendsMarketingSettingsSnapshot settings,
        string gameKind,
        DateTime localNow)
    {
        // A null settings object and a disabled one both give an empty list.
        if (settings?.IsEnabled != true)
        {
            return Array.Empty<LeagueOfLegendsMarketingEventSnapshot>();
        }

        var normalizedGameKind = MarketingGameKinds.Normalize(gameKind);
        // Any kind other than valorant or pubg-battlegrounds, including an unknown one, uses the
        // League of Legends normalizer.
        var isValorant = string.Equals(normalizedGameKind, "valorant", StringComparison.OrdinalIgnoreCase);
        var isPubg = string.Equals(normalizedGameKind, "pubg-battlegrounds", StringComparison.OrdinalIgnoreCase);
        // A null Events list counts as empty, and activity is checked against the date alone, so
        // the time of day in localNow has no effect.
        return (settings.Events ?? Array.Empty<LeagueOfLegendsMarketingEventSnapshot>())
            .Select(item => isPubg
                ? MarketingSettingsDefaults.NormalizePubgBattlegroundsEvent(item)
                : isValorant
                    ? MarketingSettingsDefaults.NormalizeValorantEvent(item)
                    : MarketingSettingsDefaults.NormalizeLeagueOfLegendsEvent(item))
            .Where(item => IsEventActive(item, localNow.Date))
            .OrderBy(item => ParseLocalDate(item.EndsAtLocal) ?? DateTime.MaxValue)
            .ThenBy(item => ParseLocalDate(item.StartsAtLocal) ?? DateTime.MinValue)
            .ThenBy(item => item.MissionTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Remakes are dropped before counting, so they neither advance nor break a goal streak.
    /// Sorting by end time and then DataId gives BuildEventProgress a chronological order.
    /// </summary>
    public static ClientMarketingGameTabItem BuildLeagueOfLegendsTab(
        string memberId,
        IReadOnlyList<LeagueOfLegendsMarketingEventSnapshot> events,
        IReadOnlyList<RiotLeagueGameDataSnapshot> snapshots,
        DateTime updatedAtLocal,
        IReadOnlyList<ProductOrderRecordSnapshot> productOrders = null,
        string loadErrorMessage = "")
    {
        var metrics = snapshots
            .Where(snapshot => IsSameUser(snapshot.UserName, memberId))
            .Select(ExtractLeagueOfLegendsMatchMetrics)
            .Where(item => !item.IsRemake)
            .OrderBy(item => item.EndedAtUtc)
            .ThenBy(item => item.DataId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A null order list becomes empty so the coupon builder always receives a list.
        var safeProductOrders = productOrders ?? Array.Empty<ProductOrderRecordSnapshot>();
        var gameRecords = BuildRiotGameRecords("league-of-legends", metrics);

        var progressItems = events
            .Take(MaxVisibleEventsPerGame)
            .Select(item => BuildEventProgress(memberId, "league-of-legends", item, metrics, safeProductOrders, loadErrorMessage))
            .ToList();

        // The completed-event count is computed twice from the same progress list, so both uses
        // get the same value.
        return new ClientMarketingGameTabItem(
            "league-of-legends",
            "LOL",
            "LOL",
            BuildTabStatusText(events.Count, metrics.Count, progressItems.Count(item => item.IsCompleted), loadErrorMessage),
            updatedAtLocal.ToString("HH:mm 갱신", System.Globalization.CultureInfo.CurrentCulture),
            metrics.Count,
            progressItems.Count(item => item.IsCompleted),
            progressItems,
            gameRecords);
    }

    /// <summary>
    /// Works like the League of Legends tab except that no remake filter is applied.
    /// </summary>
    public static ClientMarketingGameTabItem BuildValorantTab(
        string memberId,
        IReadOnlyList<LeagueOfLegendsMarketingEventSnapshot> events,
        IReadOnlyList<RiotValorantGameDataSnapshot> snapshots,
        DateTime updatedAtLocal,
        IReadOnlyList<ProductOrderRecordSnapshot> productOrders = null,
        string loadErrorMessage = "")
    {
        var metrics = snapshots
            .Where(snapshot => IsSameUser(snapshot.UserName, memberId))
            .Select(ExtractValorantMatchMetrics)
            .OrderBy(item => item.EndedAtUtc)
            .ThenBy(item => item.DataId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var safeProductOrders = productOrders ?? Array.Empty<ProductOrderRecordSnapshot>();
        var gameRecords = BuildRiotGameRecords("valorant", metrics);

        var progressItems = events
            .Take(MaxVisibleEventsPerGame)
            .Select(item => BuildEventProgress(memberId, "valorant", item, metrics, safeProductOrders, loadErrorMessage))
            .ToList();

        return new ClientMarketingGameTabItem(
            "valorant",
            "VAL",
            "VAL",
            BuildTabStatusText(events.Count, metrics.Count, progressItems.Count(item => item.IsCompleted), loadErrorMessage),
            updatedAtLocal.ToString("HH:mm 갱신", System.Globalization.CultureInfo.CurrentCulture),
            metrics.Count,
            progressItems.Count(item => item.IsCompleted),
            progressItems,
            gameRecords);
    }

    /// <summary>
    /// Unlike the Riot tabs, game records come from the raw user snapshots rather than the metrics.
    /// They are ordered by SortKeyUtc descending, then by title.
    /// </summary>
    public static ClientMarketingGameTabItem BuildPubgRecordTab(
        string memberId,
        IReadOnlyList<LeagueOfLegendsMarketingEventSnapshot> events,
        IReadOnlyList<PubgGameDataSnapshot> snapshots,
        DateTime updatedAtLocal,
        IReadOnlyList<ProductOrderRecordSnapshot> productOrders = null,
        string loadErrorMessage = "")
    {
        var userSnapshots = snapshots
            .Where(snapshot => IsSameUser(snapshot.UserName, memberId))
            .ToList();
        var metrics = userSnapshots
            .Select(ExtractPubgMatchMetrics)
            .OrderBy(item => item.EndedAtUtc)
            .ThenBy(item => item.DataId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var safeProductOrders = productOrders ?? Array.Empty<ProductOrderRecordSnapshot>();
        var gameRecords = userSnapshots
            .Select(BuildPubgGameRecord)
            .OrderByDescending(item => item.SortKeyUtc)
            .ThenBy(item => item.Record.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxVisibleGameRecordsPerGame)
            .Select(item => item.Record)
            .ToList();

        var progressItems = events
            .Take(MaxVisibleEventsPerGame)
            .Select(item => BuildEventProgress(memberId, "pubg-battlegrounds", item, metrics, safeProductOrders, loadErrorMessage))
            .ToList();

        // The record count shown is the number of the member's snapshots, not the length of the
        // trimmed record list.
        var gameRecordCount = userSnapshots.Count;
        return new ClientMarketingGameTabItem(
            "pubg-battlegrounds",
            "PUBG",
            "PUBG",
            BuildTabStatusText(events.Count, gameRecordCount, progressItems.Count(item => item.IsCompleted), loadErrorMessage),
            updatedAtLocal.ToString("HH:mm 갱신", System.Globalization.CultureInfo.CurrentCulture),
            gameRecordCount,
            progressItems.Count(item => item.IsCompleted),
            progressItems,
            gameRecords);
    }

    /// <summary>
    /// When the optional callback is given, it is invoked once for each rise in the completed
    /// count, with the match that caused it and the new count.
    /// </summary>
    private static ClientMarketingEventProgressItem BuildEventProgress(
        string memberId,
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        IReadOnlyList<ClientMarketingMatchMetrics> metrics,
        IReadOnlyList<ProductOrderRecordSnapshot> productOrders,
        string loadErrorMessage,
        Action<ClientMarketingMatchMetrics, int> onOccurrenceCompleted = null)
    {
        var goalText = BuildGoalText(eventItem, gameKind);
        var rewardText = BuildRewardText(eventItem.Rewards);
        var dateRangeText = BuildDateRangeText(eventItem);
        // A load error short-circuits before deduplication into a failed-lookup item with 0
        // percent, an orange color and no coupons.
        if (!string.IsNullOrWhiteSpace(loadErrorMessage))
        {
            return new ClientMarketingEventProgressItem(
                eventItem.EventId,
                eventItem.MissionTitle,
                eventItem.MissionDescription,
                "조회 실패",
                "게임 기록을 불러오지 못했습니다.",
                goalText,
                rewardText,
                dateRangeText,
                "서버 연결 상태를 확인한 뒤 자동으로 다시 시도합니다.",
                0,
                "#FFFFA24A",
                false,
                Array.Empty<ClientMarketingEventProductCouponItem>(),
                0,
                null,
                "",
                "once",
                null,
                false,
                "",
                0,
                0,
                "",
                false,
                false,
                true,
                0);
        }

        // Deduplication runs before the GameMission branch, so both paths see one record per
        // match.
        metrics = DeduplicateMarketingMatches(metrics);
        // Game-mission events ignore Goals and reward-mode handling here entirely.
        if (eventItem.GameMission is not null)
        {
            return BuildGameMissionLocalProgress(memberId, gameKind, eventItem, metrics);
        }

        // The required count is at least 1 even when it is configured as 0 or negative, which
        // keeps the modulo, division and percent arithmetic defined.
        var requiredGameCount = Math.Max(1, eventItem.Goals?.RequiredAchievedGameCount ?? 1);
        var consecutiveMode = string.Equals(
            LeagueOfLegendsMarketingGoalCountModes.Normalize(eventItem.Goals?.RequiredAchievedGameCountMode),
            "consecutive",
            StringComparison.OrdinalIgnoreCase);
        var rewardReceiveMode = MarketingRewardReceiveModes.Normalize(eventItem.RewardReceiveMode);
        var repeatRewardMode = string.Equals(rewardReceiveMode, "repeat", StringComparison.OrdinalIgnoreCase);
        var achievedGameCount = 0;
        var currentGameCount = 0;
        var completedCount = 0;
        var hasUnprocessedEventGame = false;
        ClientMarketingMatchMetrics lastEventGame = null;
        ClientMarketingMatchMetrics lastCountedGame = null;
        // Metrics arrive in ascending end-time order, which is what gives consecutive mode its
        // meaning.
        foreach (var metric in metrics)
        {
            // The period check uses the local calendar date of the match end.
            if (!IsWithinEventPeriod(eventItem, metric.EndedAtUtc.ToLocalTime().Date))
            {
                continue;
            }

            // Games that are in the period but abnormal, lacking match data or not yet processed
            // are skipped. They only mark the event as waiting and never break a streak.
            if (!metric.CompletedNormally || !metric.HasMatchData ||
                !string.Equals(CentralRiotLeagueGameProcessingStatuses.Normalize(metric.ProcessingStatus), "processed", StringComparison.OrdinalIgnoreCase))
            {
                hasUnprocessedEventGame = true;
                continue;
            }

            // Games in a mode the event does not cover are skipped without touching the streak or
            // lastEventGame.
            if (!IsGameModeApplicable(eventItem, metric))
            {
                continue;
            }

            lastEventGame = metric;
            var goalCounted = IsGoalProgressCounted(eventItem, metric);
            // In consecutive mode a non-counting game resets the streak. Once a once-mode event is
            // complete, currentGameCount stays pinned at the required count so the bar remains
            // full.
            if (consecutiveMode && !goalCounted)
            {
                achievedGameCount = 0;
                currentGameCount = !repeatRewardMode && completedCount >= 1
                    ? requiredGameCount
                    : 0;
                continue;
            }

            if (!goalCounted)
            {
                continue;
            }

            // The earlier value is kept so the callback fires only when this game completed a new
            // occurrence.
            var previousCompletedCount = completedCount;
            achievedGameCount++;
            if (consecutiveMode)
            {
                // A completion is recorded only when the streak equals the required count exactly.
                // In repeat mode, another occurrence therefore needs the streak to be broken and
                // rebuilt.
                if (achievedGameCount == requiredGameCount && (repeatRewardMode || completedCount < 1))
                {
                    completedCount++;
                }
                currentGameCount = !repeatRewardMode && completedCount >= 1
                    ? requiredGameCount
                    : Math.Min(achievedGameCount, requiredGameCount);
            }
            else
            {
                // Example with a required count of 3 and 7 achieved games: blocks is 2. Repeat
                // mode gives completedCount 2 and currentGameCount ((7-1)%3)+1 = 1. Once mode
                // gives completedCount 1 and currentGameCount 3.
                var blocks = achievedGameCount / requiredGameCount;
                completedCount = repeatRewardMode ? blocks : Math.Min(blocks, 1);
                currentGameCount = repeatRewardMode
                    ? ((achievedGameCount - 1) % requiredGameCount) + 1
                    : Math.Min(achievedGameCount, requiredGameCount);
            }
            if (completedCount > previousCompletedCount)
            {
                onOccurrenceCompleted?.Invoke(metric, completedCount);
            }
            lastCountedGame = metric;
        }

        var isCompleted = completedCount > 0;
        // For example, 2 of 3 gives about 66.7, and the clamp keeps the value between 0 and 100.
        var percent = Math.Clamp((currentGameCount * 100d) / requiredGameCount, 0, 100);
        var statusText = BuildEventStatusText(isCompleted, completedCount, repeatRewardMode, currentGameCount, hasUnprocessedEventGame);
        var progressText = BuildProgressText(currentGameCount, requiredGameCount, completedCount, repeatRewardMode);
        var lastGameText = BuildLastGameText(lastCountedGame, lastEventGame, hasUnprocessedEventGame);
        // Green means completed, blue means partial progress and yellow means nothing counted yet.
        var progressColor = isCompleted
            ? "#FF61D394"
            : currentGameCount > 0 ? "#FF79B8FF" : "#FFFFD166";
        // Coupon availability depends only on whether at least one occurrence completed.
        var productCoupons = BuildProductCoupons(memberId, gameKind, eventItem, isCompleted, productOrders);
        return new ClientMarketingEventProgressItem(
            eventItem.EventId,
            eventItem.MissionTitle,
            eventItem.MissionDescription,
            statusText,
            progressText,
            goalText,
            rewardText,
            dateRangeText,
            lastGameText,
            percent,
            progressColor,
            isCompleted,
            productCoupons,
            completedCount,
            MarketingSettingsDefaults.NormalizeRewards(eventItem.Rewards),
            MarketingMissionTypes.Normalize(eventItem.MissionType),
            rewardReceiveMode,
            null,
            false,
            "",
            0,
            0,
            "",
            false,
            false,
            true,
            0);
    }

    /// <summary>
    /// Matches are grouped by normalized member id plus the Riot match id, or plus the DataId when
    /// the match id is blank, ignoring case. From each group the code keeps the official
    /// game-mission record first, then one with match data, then the latest end, then the lowest
    /// DataId. The survivors are sorted again by end time and DataId.
    /// </summary>
    private static IReadOnlyList<ClientMarketingMatchMetrics> DeduplicateMarketingMatches(
        IReadOnlyList<ClientMarketingMatchMetrics> metrics)
    {
        return metrics
            .GroupBy(metric => InputSecurity.NormalizeMemberIdentifier(metric.UserName, 100, "") + "\n" +
                (string.IsNullOrWhiteSpace(metric.RiotMatchId) ? "data:" + metric.DataId : "match:" + metric.RiotMatchId),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(IsOfficialGameMissionRecord)
                .ThenByDescending(metric => metric.HasMatchData)
                .ThenByDescending(metric => metric.EndedAtUtc)
                .ThenBy(metric => metric.DataId, StringComparer.Ordinal)
                .First())
            .OrderBy(metric => metric.EndedAtUtc)
            .ThenBy(metric => metric.DataId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
