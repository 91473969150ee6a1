/*
 * Builds the match metrics, display strings, lookup links and product coupon items used by the
 * marketing event evaluator. PUBG snapshots become a ClientMarketingMatchMetrics record, reusing
 * an archived metric when one can be read. The text builders turn event settings, match metrics
 * and rewards into short status, progress, goal and reward labels. BuildProductCoupons pairs each
 * product reward of a completed event with the member's latest non-canceled order whose line
 * option summary matches the coupon key, so a coupon's redemption state comes only from order
 * records. The remaining predicates decide whether an event is active, whether a game's mode
 * applies, and whether a satisfied goal counts toward progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    private static ClientMarketingMatchMetrics ExtractPubgMatchMetrics(PubgGameDataSnapshot snapshot)
    {
        // Passes null for the shared document, so TryExtractPubgParticipantStats gets no
        // pre-parsed JSON from this caller.
        return ExtractPubgMatchMetricsCore(snapshot, null);
    }

    private static ClientMarketingMatchMetrics ExtractPubgMatchMetricsCore(
        PubgGameDataSnapshot snapshot,
        System.Text.Json.JsonDocument? sharedDocument)
    {
        // An archived metric takes priority over re-extraction. Only DataId, UserName and
        // ProcessingStatus are refreshed from the live snapshot, so a later status change still
        // shows while the archived stats stay as stored.
        var archivedMetrics = ReadArchivedMetric(snapshot.CurrentDetailSummary, false);
        if (archivedMetrics is not null)
        {
            return archivedMetrics with
            {
                DataId = snapshot.DataId,
                UserName = snapshot.UserName,
                ProcessingStatus = snapshot.ProcessingStatus
            };
        }

        var startedAtUtc = ParseUtc(snapshot.StartedAtUtc);
        var endedAtUtc = ParseUtc(snapshot.EndedAtUtc);
        // This base record is returned as-is when participant stats cannot be read. It therefore
        // carries the snapshot's identity, status and parsed start and end times but no match
        // stats.
        var metrics = new ClientMarketingMatchMetrics(
            snapshot.DataId,
            snapshot.SessionId,
            snapshot.PcNumber,
            snapshot.UserName,
            snapshot.AccountId,
            snapshot.PlayerName,
            snapshot.PlayerName,
            string.Empty,
            snapshot.PubgMatchId,
            snapshot.ProcessingStatus,
            snapshot.ProcessingMessage,
            snapshot.CompletedNormally,
            startedAtUtc,
            endedAtUtc,
            false)
        {
            GameKind = "pubg-battlegrounds"
        };

        // On failure the caller gets the base record without the stats dictionaries filled in
        // below.
        if (!TryExtractPubgParticipantStats(snapshot, out var stats, sharedDocument))
        {
            return metrics;
        }

        // Keys are case-insensitive, so lookups such as "winPlace" in BuildGameSummaryText match
        // whatever casing a caller uses.
        var numberStats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["kills"] = stats.Kills,
            ["deaths"] = stats.Deaths,
            ["assists"] = stats.Assists,
            ["damageDealt"] = stats.DamageDealt,
            ["play-minutes"] = stats.PlayMinutes,
            ["DBNOs"] = stats.Dbnos,
            ["headshotKills"] = stats.HeadshotKills,
            ["longestKill"] = stats.LongestKill,
            ["heals"] = stats.Heals,
            ["boosts"] = stats.Boosts,
            ["revives"] = stats.Revives,
            ["walkDistance"] = stats.WalkDistance,
            ["rideDistance"] = stats.RideDistance,
            ["swimDistance"] = stats.SwimDistance
        };

        // A placement below 1 is left out rather than stored as 0. BuildGameSummaryText then finds
        // no key and treats the placement as 0, showing the generic result label instead of a
        // rank.
        if (stats.WinPlace >= 1)
        {
            numberStats["winPlace"] = stats.WinPlace;
        }

        var textStats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["shard"] = stats.Shard,
            ["gameMode"] = stats.GameMode,
            ["mapName"] = stats.MapName
        };

        // A win is only first place, the same rule used for the Win field below.
        var booleanStats = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["win"] = stats.WinPlace == 1
        };

        // PUBG values are mapped onto fields shared with the other games: the map name goes into
        // ChampionName, the placement into CreepScore and the game mode into RiotGameMode. Damage
        // is rounded to an int, e.g. 245.6 becomes 246.
        return metrics with
        {
            HasMatchData = true,
            ChampionName = stats.MapName,
            Win = stats.WinPlace == 1,
            Kills = stats.Kills,
            Deaths = stats.Deaths,
            Assists = stats.Assists,
            CreepScore = stats.WinPlace,
            DamageDealtToChampions = (int)Math.Round(stats.DamageDealt),
            PlayMinutes = stats.PlayMinutes,
            RiotGameMode = stats.GameMode,
            NumberStats = numberStats,
            TextStats = textStats,
            BooleanStats = booleanStats
        };
    }

    /// <summary>
    /// Display name wins when present. Otherwise the result is the game name joined to the tag line
    /// by '#', e.g. (null, " Foo ", " KR1 ") gives "Foo#KR1". A blank game name yields an empty
    /// string even when a tag line exists.
    /// </summary>
    private static string ResolvePlayerDisplayName(string? displayName, string? gameName, string? tagLine)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName.Trim();
        }

        if (string.IsNullOrWhiteSpace(gameName))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(tagLine)
            ? gameName.Trim()
            : gameName.Trim() + "#" + tagLine.Trim();
    }

    /// <summary>
    /// Returns an empty string when no game name can be resolved. The valorant kind gets a
    /// region-less profile link, and every other kind is treated as League with a region taken from
    /// the match id.
    /// </summary>
    private static string BuildRiotOpGgLookupUrl(string gameKind, ClientMarketingMatchMetrics metrics)
    {
        var normalizedGameKind = MarketingGameKinds.Normalize(gameKind);
        // Explicit game name and tag line are preferred; the display name only fills whichever
        // part is missing.
        var (gameName, tagLine) = ResolveRiotIdParts(metrics.PlayerDisplayName, metrics.PlayerGameName, metrics.PlayerTagLine);
        if (string.IsNullOrWhiteSpace(gameName))
        {
            return string.Empty;
        }

        var profileSegment = BuildRiotProfileSegment(gameName, tagLine);
        if (string.Equals(normalizedGameKind, "valorant", StringComparison.OrdinalIgnoreCase))
        {
            return "https://op.gg/valorant/profile/" + profileSegment;
        }

        // The region comes from the match id prefix and falls back to kr when it cannot be read.
        var region = ResolveLeagueOfLegendsOpGgRegion(metrics.RiotMatchId);
        return "https://op.gg/lol/summoners/" + region + "/" + profileSegment;
    }

    /// <summary>
    /// Uses the trimmed, URI-escaped player name, or returns an empty string when the name is
    /// blank.
    /// </summary>
    private static string BuildPubgOpGgLookupUrl(PubgGameDataSnapshot snapshot)
    {
        var playerName = (snapshot.PlayerName ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(playerName)
            ? string.Empty
            : "https://op.gg/ko/pubg/user/" + Uri.EscapeDataString(playerName);
    }

    /// <summary>
    /// The display name is split only when the game name or tag line is blank, and it fills just
    /// the blank part. Example: gameName "Foo", tagLine null, displayName "Bar#KR1" gives ("Foo",
    /// "KR1").
    /// </summary>
    private static (string GameName, string TagLine) ResolveRiotIdParts(string? displayName, string? gameName, string? tagLine)
    {
        var resolvedGameName = (gameName ?? string.Empty).Trim();
        var resolvedTagLine = NormalizeRiotTagLine(tagLine);
        if ((string.IsNullOrWhiteSpace(resolvedGameName) || string.IsNullOrWhiteSpace(resolvedTagLine)) &&
            TrySplitRiotDisplayName(displayName, out var splitGameName, out var splitTagLine))
        {
            if (string.IsNullOrWhiteSpace(resolvedGameName))
            {
                resolvedGameName = splitGameName;
            }

            if (string.IsNullOrWhiteSpace(resolvedTagLine))
            {
                resolvedTagLine = splitTagLine;
            }
        }

        return (resolvedGameName, resolvedTagLine);
    }

    private static bool TrySplitRiotDisplayName(string? displayName, out string gameName, out string tagLine)
    {
        gameName = string.Empty;
        tagLine = string.Empty;
        var normalized = (displayName ?? string.Empty).Trim();
        // LastIndexOf keeps earlier '#' characters in the game name, e.g. "A#B#C" splits into
        // "A#B" and "C".
        var hashIndex = normalized.LastIndexOf('#');
        // Rejects input with no '#' (index -1), a leading '#' (index 0) or a trailing '#', since
        // one side would be empty.
        if (hashIndex <= 0 || hashIndex >= normalized.Length - 1)
        {
            return false;
        }

        gameName = normalized[..hashIndex].Trim();
        tagLine = NormalizeRiotTagLine(normalized[(hashIndex + 1)..]);
        return !string.IsNullOrWhiteSpace(gameName) && !string.IsNullOrWhiteSpace(tagLine);
    }

    private static string NormalizeRiotTagLine(string? tagLine)
    {
        // Strips surrounding spaces and all leading '#' characters, so "#KR1", "##KR1" and " KR1 "
        // all normalize to "KR1".
        return (tagLine ?? string.Empty).Trim().TrimStart('#').Trim();
    }

    private static string BuildRiotProfileSegment(string gameName, string tagLine)
    {
        // Each part is escaped separately and joined with '-', e.g. ("My Name", "KR1") gives
        // "My%20Name-KR1". A blank tag line leaves only the encoded name.
        var encodedName = Uri.EscapeDataString(gameName.Trim());
        var normalizedTagLine = NormalizeRiotTagLine(tagLine);
        return string.IsNullOrWhiteSpace(normalizedTagLine)
            ? encodedName
            : encodedName + "-" + Uri.EscapeDataString(normalizedTagLine);
    }

    private static string ResolveLeagueOfLegendsOpGgRegion(string? riotMatchId)
    {
        // kr is the default when the match id has no underscore or starts with one.
        var region = "kr";
        var normalizedMatchId = (riotMatchId ?? string.Empty).Trim();
        var underscoreIndex = normalizedMatchId.IndexOf('_');
        if (underscoreIndex > 0)
        {
            // Takes the prefix before the first underscore, lower-cased, e.g. "NA1_12345" gives
            // "na1", which the switch maps to "na". An unlisted prefix also falls back to "kr".
            region = normalizedMatchId[..underscoreIndex].Trim().ToLowerInvariant();
        }

        return region switch
        {
            "br1" => "br",
            "eun1" => "eune",
            "euw1" => "euw",
            "jp1" => "jp",
            "kr" => "kr",
            "la1" => "lan",
            "la2" => "las",
            "na1" => "na",
            "oc1" => "oce",
            "ru" => "ru",
            "tr1" => "tr",
            _ => "kr"
        };
    }

    private static string FormatPlayedAt(DateTime endedAtUtc)
    {
        // Converts to local time and formats as month.day hour:minute using the current culture.
        return endedAtUtc.ToLocalTime().ToString("MM.dd HH:mm", CultureInfo.CurrentCulture);
    }

    private static string FormatPubgShard(string? shard)
    {
        // The two known shards get capitalized labels. Any other non-blank value is returned
        // trimmed and lower-cased, and a blank value gets a localized unknown-shard label.
        var normalized = (shard ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "kakao" => "Kakao",
            "steam" => "Steam",
            _ when !string.IsNullOrWhiteSpace(normalized) => normalized,
            _ => "Shard 미확인"
        };
    }

    private static string NormalizePubgShardForMetric(string? shard)
    {
        // For every input the result is the trimmed, lower-cased shard; blank input gives an empty
        // string.
        var normalized = (shard ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "kakao" => "kakao",
            "steam" => "steam",
            _ => normalized
        };
    }

    private static string ShortenIdentifier(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // Keeps the first 12 characters after trimming, e.g. a 20-character id returns its first
        // 12; shorter values are returned whole.
        return normalized.Length <= 12 ? normalized : normalized[..12];
    }

    private static string ToProcessingDisplayName(string? status)
    {
        // The three recognized normalized statuses get their own labels. Any other normalized
        // value falls to the in-progress label.
        var normalized = CentralRiotLeagueGameProcessingStatuses.Normalize(status);
        return normalized switch
        {
            "processed" => "완료",
            "failed" => "실패",
            "skipped" => "제외",
            _ => "처리중"
        };
    }

    private static string ToProcessingBrush(string? status)
    {
        // Returns ARGB hex color strings that parallel the labels in ToProcessingDisplayName,
        // including the same fallback for unrecognized statuses.
        var normalized = CentralRiotLeagueGameProcessingStatuses.Normalize(status);
        return normalized switch
        {
            "processed" => "#FF61D394",
            "failed" => "#FFFF8C8C",
            "skipped" => "#FF91A4BC",
            _ => "#FFFFD166"
        };
    }

    private static string BuildEventStatusText(
        bool isCompleted,
        int completedOccurrenceCount,
        bool isRepeatReceiveMode,
        int displayCount,
        bool hasPendingGame)
    {
        // Precedence is completion first, then any counted progress, and only then the
        // pending-game flag that separates waiting for a verdict from waiting for participation.
        if (isCompleted)
        {
            return isRepeatReceiveMode
                ? $"완료 {completedOccurrenceCount:N0}회"
                : "달성 완료";
        }

        if (displayCount > 0)
        {
            return "진행 중";
        }

        return hasPendingGame ? "판정 대기" : "참여 대기";
    }

    private static string BuildProgressText(int displayCount, int requiredGameCount, int completedOccurrenceCount, bool isRepeatReceiveMode)
    {
        // Example: displayCount 2 and requiredGameCount 5 give "2/5" with the game suffix. In
        // repeat mode with 3 completions the completion count is appended. In single mode any
        // completion shows required/required, whatever displayCount holds.
        var progress = $"{displayCount:N0}/{requiredGameCount:N0}판";
        if (completedOccurrenceCount <= 0)
        {
            return progress;
        }

        return isRepeatReceiveMode
            ? $"{progress} · 완료 {completedOccurrenceCount:N0}회"
            : $"{requiredGameCount:N0}/{requiredGameCount:N0}판 달성";
    }

    private static string BuildLastGameText(
        ClientMarketingMatchMetrics? lastQualifiedGame,
        ClientMarketingMatchMetrics? lastApplicableGame,
        bool hasPendingGame)
    {
        // A qualifying game is preferred over one that only matched the event's mode but missed
        // the goal.
        if (lastQualifiedGame is not null)
        {
            return "최근 인정 게임: " + BuildGameSummaryText(lastQualifiedGame);
        }

        if (lastApplicableGame is not null)
        {
            return "최근 게임 조건 미달: " + BuildGameSummaryText(lastApplicableGame);
        }

        return hasPendingGame ? "최근 게임 데이터 판정 대기" : "이벤트 기간 내 참여 기록 없음";
    }

    private static string BuildGameSummaryText(ClientMarketingMatchMetrics metrics)
    {
        if (IsPubgGame(metrics.GameKind))
        {
            // DateTime.MinValue marks a missing end time, and the date prefix is then omitted.
            var pubgDate = metrics.EndedAtUtc == DateTime.MinValue
                ? string.Empty
                : metrics.EndedAtUtc.ToLocalTime().ToString("M/d HH:mm", CultureInfo.CurrentCulture);
            var pubgMode = PubgMarketingGameModes.ToDisplayName(metrics.RiotGameMode);
            // The placement is read back from NumberStats and rounded. It is 0 when the key is
            // absent, which ExtractPubgMatchMetricsCore arranges for placements below 1.
            var winPlace = metrics.NumberStats.TryGetValue("winPlace", out var winPlaceValue)
                ? (int)Math.Round(winPlaceValue)
                : 0;
            // A win gets its own label, then a known placement shows as a rank, and otherwise a
            // generic completed label is used.
            var pubgResult = metrics.Win ? "치킨" : winPlace > 0 ? $"{winPlace:N0}위" : "완료";
            var pubgSummary = $"{pubgMode} · {pubgResult} · {metrics.Kills:N0}킬";
            return string.IsNullOrWhiteSpace(pubgDate) ? pubgSummary : pubgDate + " · " + pubgSummary;
        }

        // Valorant resolves the mode from RiotGameMode. Any other non-PUBG kind goes through the
        // League resolver, which takes the whole metrics record. Results show as
        // kills/deaths/assists.
        var mode = IsValorantGame(metrics.GameKind)
            ? ResolveValorantGameModeDisplayName(metrics.RiotGameMode)
            : ResolveLeagueOfLegendsGameModeDisplayName(metrics);
        var result = metrics.Win ? "승리" : "패배";
        var date = metrics.EndedAtUtc == DateTime.MinValue
            ? string.Empty
            : metrics.EndedAtUtc.ToLocalTime().ToString("M/d HH:mm", CultureInfo.CurrentCulture);
        return string.IsNullOrWhiteSpace(date)
            ? $"{mode} · {result} · {metrics.Kills:N0}/{metrics.Deaths:N0}/{metrics.Assists:N0}"
            : $"{date} · {mode} · {result} · {metrics.Kills:N0}/{metrics.Deaths:N0}/{metrics.Assists:N0}";
    }

    private static string BuildDateRangeText(LeagueOfLegendsMarketingEventSnapshot eventItem)
    {
        var startDate = ParseLocalDate(eventItem.StartsAtLocal);
        var endDate = ParseLocalDate(eventItem.EndsAtLocal);
        // Either missing bound gives an open-ended label, and both missing gives an always-running
        // label.
        if (startDate is null && endDate is null)
        {
            return "상시 진행";
        }

        if (startDate is null)
        {
            return $"{endDate:yyyy.MM.dd}까지";
        }

        if (endDate is null)
        {
            return $"{startDate:yyyy.MM.dd}부터";
        }

        return $"{startDate:yyyy.MM.dd} - {endDate:yyyy.MM.dd}";
    }

    private static string BuildGoalText(LeagueOfLegendsMarketingEventSnapshot eventItem, string gameKind)
    {
        var criteria = eventItem.Goals?.Criteria ?? Array.Empty<LeagueOfLegendsMarketingGoalCriterionSnapshot>();
        var isValorant = IsValorantGame(gameKind);
        var isPubg = IsPubgGame(gameKind);
        // Missing, zero or negative required counts are shown as 1.
        var requiredCount = Math.Max(1, eventItem.Goals?.RequiredAchievedGameCount ?? 1);
        // Only the consecutive count mode gets its own label; every other normalized value is
        // shown as cumulative.
        var countMode = string.Equals(
            LeagueOfLegendsMarketingGoalCountModes.Normalize(eventItem.Goals?.RequiredAchievedGameCountMode),
            "consecutive",
            StringComparison.OrdinalIgnoreCase)
            ? "연속"
            : "누적";
        var modeText = isPubg
            ? PubgMarketingGameModes.ToDisplayName(eventItem.GameMode)
            : isValorant
            ? ValorantMarketingGameModes.ToDisplayName(eventItem.GameMode)
            : LeagueOfLegendsMarketingGameModes.ToDisplayName(eventItem.GameMode);
        if (criteria.Count == 0)
        {
            return $"{modeText} · 목표 조건 미설정";
        }

        // Formats at most the first three criteria and drops those that format to empty, such as
        // criteria with an unknown metric.
        var summaries = criteria
            .Take(3)
            .Select(criterion => FormatCriterion(criterion, gameKind))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();
        // The remainder counts every criterion not shown, including dropped ones. For example, 5
        // criteria with one unknown metric among the first three give 2 summaries plus a "3 more"
        // suffix.
        if (criteria.Count > summaries.Count)
        {
            summaries.Add($"외 {criteria.Count - summaries.Count:N0}개");
        }

        return $"{modeText} · {countMode} {requiredCount:N0}판 · {string.Join(", ", summaries)}";
    }

    private static string FormatCriterion(LeagueOfLegendsMarketingGoalCriterionSnapshot criterion, string gameKind)
    {
        // Criteria are normalized for the game kind before the metric definition lookup. An
        // unknown metric returns an empty string, which BuildGoalText drops.
        var normalizedCriterion = NormalizeGoalCriterionForGame(gameKind, criterion);
        var definition = FindGoalMetricDefinition(gameKind, normalizedCriterion.Metric);
        if (definition is null)
        {
            return string.Empty;
        }

        var metricLabel = GetMetricDisplayName(normalizedCriterion.Metric, definition, gameKind);
        if (string.Equals(definition.ValueType, "boolean", StringComparison.OrdinalIgnoreCase))
        {
            return metricLabel + " 달성";
        }

        if (string.Equals(definition.ValueType, "text", StringComparison.OrdinalIgnoreCase))
        {
            var targetText = FormatCriterionTargetText(normalizedCriterion.Metric, normalizedCriterion.TargetText, gameKind);
            return string.IsNullOrWhiteSpace(targetText) ? metricLabel : metricLabel + " " + targetText;
        }

        // Numeric criteria read as target, unit, then direction. LowerIsBetter picks the at-most
        // wording, otherwise at-least.
        var target = FormatNumber(normalizedCriterion.TargetValue);
        var comparison = definition.LowerIsBetter ? "이하" : "이상";
        var unit = string.IsNullOrWhiteSpace(definition.UnitText) ? string.Empty : definition.UnitText;
        return $"{metricLabel} {target}{unit} {comparison}";
    }

    private static string FormatCriterionTargetText(string metric, string? targetText, string gameKind)
    {
        if (string.IsNullOrWhiteSpace(targetText))
        {
            return string.Empty;
        }

        var isValorant = IsValorantGame(gameKind);
        // The League champion-name metric is rendered through the champion catalog with 3 passed
        // as the display limit argument. Valorant weapon and armor targets use the equipment
        // catalog. Everything else is shown trimmed.
        if (IsLeagueOfLegendsGame(gameKind) && string.Equals(metric, "champion-name", StringComparison.OrdinalIgnoreCase))
        {
            return LeagueOfLegendsMarketingChampionCatalog.ToSelectionDisplayText(targetText, 3);
        }

        if (isValorant &&
            (string.Equals(metric, "economy.weapon", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(metric, "economy.armor", StringComparison.OrdinalIgnoreCase)))
        {
            return ValorantMarketingEquipmentCatalog.ToDisplayName(metric, targetText);
        }

        return targetText.Trim();
    }

    private static string BuildRewardText(IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? rewards)
    {
        // Mirrors BuildGoalText: rewards are normalized first, at most two are formatted, blank
        // results are dropped, and the rest are counted in a "more" suffix.
        var normalizedRewards = MarketingSettingsDefaults.NormalizeRewards(rewards);
        if (normalizedRewards.Count == 0)
        {
            return "보상 정보 없음";
        }

        var formattedRewards = normalizedRewards
            .Take(2)
            .Select(FormatReward)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();
        if (normalizedRewards.Count > formattedRewards.Count)
        {
            formattedRewards.Add($"외 {normalizedRewards.Count - formattedRewards.Count:N0}개");
        }

        return string.Join(", ", formattedRewards);
    }

    private static IReadOnlyList<ClientMarketingEventProductCouponItem> BuildProductCoupons(
        string memberId,
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        bool isCompleted,
        IReadOnlyList<ProductOrderRecordSnapshot> productOrders)
    {
        // Coupons exist only for completed events, and an incomplete event returns an empty list.
        if (!isCompleted)
        {
            return Array.Empty<ClientMarketingEventProductCouponItem>();
        }

        var normalizedRewards = MarketingSettingsDefaults.NormalizeRewards(eventItem.Rewards);
        var coupons = new List<ClientMarketingEventProductCouponItem>();
        foreach (var reward in normalizedRewards)
        {
            // Only product rewards become coupons, and a product reward with no resolvable name is
            // skipped.
            if (!string.Equals(reward.RewardType, "product", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var productName = ResolveRewardProductName(reward);
            if (string.IsNullOrWhiteSpace(productName))
            {
                continue;
            }

            // The key built here is what ProductCouponOrderMarker matches inside order option
            // summaries, which links the coupon to its order.
            var couponKey = BuildProductCouponKey(eventItem.EventId, reward);
            var orderStatus = ResolveProductCouponOrderStatus(productOrders, memberId, couponKey);
            // A coupon counts as redeemed only when its latest matching order status reads as
            // completed; an open order leaves it unredeemed but still exposes the status.
            var isRedeemed = IsProductCouponCompletedOrderStatus(orderStatus);
            // Quantity is the larger of ProductCouponQuantity and Amount, with a minimum of 1. For
            // example, 0 and 0 give 1, and 2 and 3 give 3.
            coupons.Add(new ClientMarketingEventProductCouponItem(
                couponKey,
                eventItem.EventId,
                reward.Rank,
                eventItem.MissionTitle,
                gameKind,
                reward.ProductId,
                productName,
                Math.Max(1, Math.Max(reward.ProductCouponQuantity, reward.Amount)),
                isCompleted,
                isRedeemed,
                orderStatus));
        }

        return coupons;
    }

    /// <summary>
    /// The key is built from the event id, the rank in invariant culture and a target, so it does
    /// not change with the UI culture. The target is the trimmed product id, or the resolved
    /// product name when the id is blank.
    /// </summary>
    public static string BuildProductCouponKey(string eventId, LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        var targetKey = !string.IsNullOrWhiteSpace(reward.ProductId)
            ? reward.ProductId.Trim()
            : ResolveRewardProductName(reward);
        return $"marketing-event-coupon:{eventId}:{reward.Rank.ToString(CultureInfo.InvariantCulture)}:{targetKey}";
    }

    /// <summary>
    /// Must produce the same string as the reward overload. It does because a coupon's DisplayName
    /// is the ResolveRewardProductName result stored by BuildProductCoupons, and ProductId is
    /// trimmed the same way.
    /// </summary>
    public static string BuildProductCouponKey(ClientMarketingEventProductCouponItem coupon)
    {
        var targetKey = !string.IsNullOrWhiteSpace(coupon.ProductId)
            ? coupon.ProductId.Trim()
            : coupon.DisplayName;
        return $"marketing-event-coupon:{coupon.EventId}:{coupon.RewardRank.ToString(CultureInfo.InvariantCulture)}:{targetKey}";
    }

    private static string ResolveProductCouponOrderStatus(IEnumerable<ProductOrderRecordSnapshot> productOrders, string? memberId, string couponKey)
    {
        // A null order list is treated as empty. Among matching orders the one with the latest
        // parsed order time is used.
        var order = (productOrders ?? Array.Empty<ProductOrderRecordSnapshot>())
            .Where(candidate => IsProductCouponOrder(candidate, memberId, couponKey))
            .OrderByDescending(candidate => ParseUtc(candidate.OrderedAtUtc))
            .FirstOrDefault();
        if (order is null)
        {
            return string.Empty;
        }

        var status = (order.Status ?? string.Empty).Trim();
        // An empty string means no order exists, and a matched order with a blank status reports
        // "ordered".
        return string.IsNullOrWhiteSpace(status) ? "ordered" : status;
    }

    private static bool IsProductCouponCompletedOrderStatus(string? status)
    {
        // Three English words match exactly, ignoring case, while the Korean completion word
        // matches anywhere in the status as a substring.
        var normalized = (status ?? string.Empty).Trim();
        return string.Equals(normalized, "completed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "delivered", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "done", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("완료", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProductCouponOrder(ProductOrderRecordSnapshot order, string? memberId, string couponKey)
    {
        // The member id match ignores case; two null ids count as equal. Canceled orders never
        // match, so a canceled order leaves the coupon available.
        if (!string.Equals(order.OrderedByMemberId, memberId, StringComparison.OrdinalIgnoreCase) ||
            IsCanceledProductOrderStatus(order.Status))
        {
            return false;
        }

        // Any single line whose option summary carries the coupon marker is enough to match the
        // order.
        return (order.Items ?? Array.Empty<ProductOrderLineSnapshot>()).Any(item =>
            !string.IsNullOrWhiteSpace(item.OptionSummary) && ProductCouponOrderMarker.Matches(item.OptionSummary, couponKey));
    }

    private static bool IsCanceledProductOrderStatus(string? status)
    {
        var normalized = (status ?? string.Empty).Trim();
        return string.Equals(normalized, "canceled", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "cancelled", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCanceledPayoutStatus(string? status)
    {
        // Matches only whole, trimmed status values, ignoring case, including a Korean cancel
        // word, unlike the substring check used for completion.
        var normalized = (status ?? string.Empty).Trim();
        return string.Equals(normalized, "canceled", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "cancelled", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "void", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "revoked", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "취소", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatReward(LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        // Type-specific text is used only when its amount is positive or its name is present.
        // Otherwise control falls through to the generic name and amount fallbacks below.
        var rewardType = MarketingRewardTypes.Normalize(reward.RewardType);
        if (string.Equals(rewardType, "product", StringComparison.OrdinalIgnoreCase))
        {
            var productName = ResolveRewardProductName(reward);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                var quantity = Math.Max(reward.ProductCouponQuantity, reward.Amount);
                return quantity <= 1
                    ? productName
                    : $"{productName} x{quantity:N0}";
            }
        }

        if (string.Equals(rewardType, "service-time", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the largest of four minute fields. For example, service 0, member coupon 60,
            // guest charge 30 and amount 0 give 60 minutes.
            var serviceTimeMinutes = Math.Max(
                reward.ServiceTimeMinutes,
                Math.Max(reward.MemberTimeCouponMinutes, Math.Max(reward.GuestTimeChargeMinutes, reward.Amount)));
            if (serviceTimeMinutes > 0)
            {
                return $"서비스시간 {serviceTimeMinutes:N0}분";
            }
        }

        if (string.Equals(rewardType, "mileage", StringComparison.OrdinalIgnoreCase))
        {
            var mileageAmount = Math.Max(reward.MileageAmount, reward.Amount);
            if (mileageAmount > 0)
            {
                return $"마일리지 {mileageAmount:N0}";
            }
        }

        if (!string.IsNullOrWhiteSpace(reward.RewardName))
        {
            return reward.RewardName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(reward.ProductCouponName))
        {
            return reward.ProductCouponQuantity <= 1
                ? reward.ProductCouponName.Trim()
                : $"{reward.ProductCouponName.Trim()} x{reward.ProductCouponQuantity:N0}";
        }

        // The last fallback shows Amount as a won value, or a generic reward label when Amount is
        // zero or negative.
        return reward.Amount <= 0 ? "보상" : $"{reward.Amount:N0}원";
    }

    /// <summary>
    /// The order of preference is product name, then coupon name, then reward name. The result is
    /// an empty string when all three are blank.
    /// </summary>
    private static string ResolveRewardProductName(LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        if (!string.IsNullOrWhiteSpace(reward.ProductName))
        {
            return reward.ProductName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(reward.ProductCouponName))
        {
            return reward.ProductCouponName.Trim();
        }

        return (reward.RewardName ?? string.Empty).Trim();
    }

    private static bool IsEventActive(LeagueOfLegendsMarketingEventSnapshot eventItem, DateTime today)
    {
        // A disabled event is never active, whatever its dates.
        if (!eventItem.IsEnabled)
        {
            return false;
        }

        return IsWithinEventPeriod(eventItem, today);
    }

    private static bool IsWithinEventPeriod(LeagueOfLegendsMarketingEventSnapshot eventItem, DateTime localDate)
    {
        // Both bounds are inclusive, compared at midnight of each date. A localDate that carries a
        // time of day on the end date lands after endDate.Date and fails, so callers should pass
        // date-only values.
        var startDate = ParseLocalDate(eventItem.StartsAtLocal);
        var endDate = ParseLocalDate(eventItem.EndsAtLocal);
        if (startDate is not null && localDate < startDate.Value.Date)
        {
            return false;
        }

        return endDate is null || localDate <= endDate.Value.Date;
    }

    private static bool IsGameModeApplicable(LeagueOfLegendsMarketingEventSnapshot eventItem, ClientMarketingMatchMetrics metrics)
    {
        if (IsValorantGame(metrics.GameKind))
        {
            var eventMode = ValorantMarketingGameModes.Normalize(eventItem.GameMode);
            // The queueId text stat is preferred when present and non-blank, and RiotGameMode is
            // the fallback.
            var valorantQueue = metrics.TextStats.TryGetValue("queueId", out var rawQueueId) && !string.IsNullOrWhiteSpace(rawQueueId)
                ? rawQueueId
                : metrics.RiotGameMode;

            // Team deathmatch accepts three queue spellings. An unrecognized event mode accepts
            // every game, just like "all".
            return eventMode switch
            {
                "all" => true,
                "competitive" => string.Equals(valorantQueue, "competitive", StringComparison.OrdinalIgnoreCase),
                "unrated" => string.Equals(valorantQueue, "unrated", StringComparison.OrdinalIgnoreCase),
                "spikerush" => string.Equals(valorantQueue, "spikerush", StringComparison.OrdinalIgnoreCase),
                "deathmatch" => string.Equals(valorantQueue, "deathmatch", StringComparison.OrdinalIgnoreCase),
                "team-deathmatch" => string.Equals(valorantQueue, "hurm", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(valorantQueue, "team-deathmatch", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(valorantQueue, "teamdeathmatch", StringComparison.OrdinalIgnoreCase),
                "swiftplay" => string.Equals(valorantQueue, "swiftplay", StringComparison.OrdinalIgnoreCase),
                "premier" => string.Equals(valorantQueue, "premier", StringComparison.OrdinalIgnoreCase),
                _ => true
            };
        }

        if (IsPubgGame(metrics.GameKind))
        {
            var eventMode = PubgMarketingGameModes.Normalize(eventItem.GameMode);
            // Both sides go through the same normalizer, so differing raw spellings of one mode
            // still match.
            var pubgGameMode = metrics.TextStats.TryGetValue("gameMode", out var rawGameMode) ? rawGameMode : metrics.RiotGameMode;
            return string.Equals(eventMode, "all", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(PubgMarketingGameModes.Normalize(pubgGameMode), eventMode, StringComparison.OrdinalIgnoreCase);
        }

        var leagueEventMode = LeagueOfLegendsMarketingGameModes.Normalize(eventItem.GameMode);
        // Any League event mode other than all, aram or normal is treated as ranked.
        return leagueEventMode switch
        {
            "all" => true,
            "aram" => IsLeagueOfLegendsAramQueue(metrics),
            "normal" => IsLeagueOfLegendsNormalQueue(metrics.QueueId),
            _ => IsLeagueOfLegendsRankedQueue(metrics.QueueId)
        };
    }

    private static bool IsGoalProgressCounted(
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        ClientMarketingMatchMetrics metrics)
    {
        // An unsatisfied goal never counts. In consecutive mode a satisfied goal counts only with
        // a win, e.g. a losing game that meets the goal counts in cumulative mode but not in
        // consecutive mode.
        if (!IsGoalSatisfied(eventItem, metrics))
        {
            return false;
        }

        return !string.Equals(
            LeagueOfLegendsMarketingGoalCountModes.Normalize(eventItem.Goals?.RequiredAchievedGameCountMode),
            "consecutive",
            StringComparison.OrdinalIgnoreCase)
            || metrics.Win;
    }
}
