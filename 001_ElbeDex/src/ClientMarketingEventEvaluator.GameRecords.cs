/*
 * Builds display items for a marketing events screen: product reward coupons taken from a member's
 * payout history, and per-match record cards for League of Legends, Valorant and PUBG. The coupon
 * path normalizes payouts, keeps this member's product rewards that are not canceled, keeps only
 * the latest grant for each payout key, attaches the matching order status and caps the count. A
 * Riot card is assembled by BuildRiotGameRecord from many small helpers, each deriving one text,
 * icon or badge field from the same metrics, and HasMatchData decides whether they show stats or
 * processing state. A PUBG card starts from processing-state defaults and is overwritten only when
 * participant stats can be extracted from the detail summary, a local replay or the raw match
 * JSON, tried in that order.
 */
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    /// <summary>
    /// Returns an empty list when the member id normalizes to blank, so no payout can match an
    /// empty owner. A negative maxCount is raised to zero by Take(Math.Max(0, maxCount)) and yields
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<ClientMarketingEventProductCouponItem> BuildProductCouponsFromPayoutHistory(
        string memberId,
        MarketingRewardPayoutHistorySnapshot? payoutHistory,
        IReadOnlyList<ProductOrderRecordSnapshot>? productOrders,
        int maxCount = 8)
    {
        // The normalized id, capped at 100 characters with an empty fallback, is used both to
        // match payout owners case-insensitively and to look up order status, so the two stay
        // consistent.
        string normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100, "");
        if (string.IsNullOrWhiteSpace(normalizedMemberId))
        {
            return Array.Empty<ClientMarketingEventProductCouponItem>();
        }

        // A null order list is treated as empty, so every coupon still gets a status from
        // ResolveProductCouponOrderStatus instead of failing.
        IReadOnlyList<ProductOrderRecordSnapshot> safeProductOrders = productOrders ?? Array.Empty<ProductOrderRecordSnapshot>();
        // Each payout is normalized before filtering, and duplicates are collapsed by payout key
        // ignoring case, keeping the newest grant: two payouts keyed "A" granted at 10:00 and
        // 12:00 leave only the 12:00 one. Survivors are sorted newest first with the event title
        // as tie-breaker. Because LINQ ordering is stable, the last OrderByDescending on IsUsable
        // moves usable items ahead while keeping newest-first order inside each group.
        return (payoutHistory?.Payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>())
            .Select(MarketingSettingsDefaults.NormalizePayout)
            .Where(payout => !string.IsNullOrWhiteSpace(payout.PayoutKey) &&
                             (!string.IsNullOrWhiteSpace(payout.EventId) || !string.IsNullOrWhiteSpace(payout.EventTitle)))
            .Where(payout =>
                string.Equals(payout.MemberId, normalizedMemberId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(payout.RewardType, "product", StringComparison.OrdinalIgnoreCase) &&
                HasProductCouponDisplayIdentity(payout) &&
                !IsCanceledPayoutStatus(payout.Status))
            .GroupBy(payout => string.IsNullOrWhiteSpace(payout.PayoutKey)
                ? BuildFallbackProductPayoutCouponKey(payout)
                : payout.PayoutKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(payout => ParseUtc(payout.GrantedAtUtc)).First())
            .OrderByDescending(payout => ParseUtc(payout.GrantedAtUtc))
            .ThenBy(payout => payout.EventTitle, StringComparer.CurrentCultureIgnoreCase)
            .Select(payout =>
            {
                // The key is derived the same way as the grouping key, so the order-status lookup
                // and the item use the key the payout was deduplicated by.
                string payoutKey = string.IsNullOrWhiteSpace(payout.PayoutKey)
                    ? BuildFallbackProductPayoutCouponKey(payout)
                    : payout.PayoutKey;
                // When the payout has no product name, the reward name stands in for it.
                string productName = string.IsNullOrWhiteSpace(payout.ProductName) ? payout.RewardName : payout.ProductName;
                // The status is resolved per coupon from the member's orders; whether it counts as
                // completed is decided by IsProductCouponCompletedOrderStatus.
                string orderStatus = ResolveProductCouponOrderStatus(safeProductOrders, normalizedMemberId, payoutKey);
                // Rank and quantity are floored at 1, and quantity takes the larger of Quantity
                // and Amount: Quantity 0 with Amount 3 gives 3, and both 0 gives 1.
                return new ClientMarketingEventProductCouponItem(
                    payoutKey,
                    payout.EventId,
                    Math.Max(1, payout.RewardRank),
                    payout.EventTitle,
                    payout.GameKind,
                    payout.ProductId,
                    productName,
                    Math.Max(1, Math.Max(payout.Quantity, payout.Amount)),
                    true,
                    IsProductCouponCompletedOrderStatus(orderStatus),
                    orderStatus);
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
            .OrderByDescending(item => item.IsUsable)
            .Take(Math.Max(0, maxCount))
            .ToList();
    }

    /// <summary>
    /// A payout needs at least one of product id, product name, reward name or coupon id to be
    /// shown, so payouts with none of them are dropped from the coupon list.
    /// </summary>
    private static bool HasProductCouponDisplayIdentity(MarketingRewardPayoutSnapshot payout)
    {
        return !string.IsNullOrWhiteSpace(payout.ProductId) ||
               !string.IsNullOrWhiteSpace(payout.ProductName) ||
               !string.IsNullOrWhiteSpace(payout.RewardName) ||
               !string.IsNullOrWhiteSpace(payout.CouponId);
    }

    /// <summary>
    /// The stable part prefers CouponId, then ProductId, ProductName and RewardName. For example,
    /// EventId "e1", rank 2 and ProductId "p9" with no coupon id give
    /// "marketing-reward-payout:e1:2:p9". The invariant culture keeps the rank digits the same in
    /// every locale.
    /// </summary>
    private static string BuildFallbackProductPayoutCouponKey(MarketingRewardPayoutSnapshot payout)
    {
        string stableRewardId = !string.IsNullOrWhiteSpace(payout.CouponId)
            ? payout.CouponId
            : !string.IsNullOrWhiteSpace(payout.ProductId)
                ? payout.ProductId
                : !string.IsNullOrWhiteSpace(payout.ProductName)
                    ? payout.ProductName
                    : payout.RewardName;
        return $"marketing-reward-payout:{payout.EventId}:{payout.RewardRank.ToString(CultureInfo.InvariantCulture)}:{stableRewardId}";
    }

    /// <summary>
    /// A non-blank load error takes priority and replaces the record count with a failure notice.
    /// The completed segment is appended only when the count is positive, and counts use N0 in the
    /// current culture, so 1234 may read "1,234".
    /// </summary>
    private static string BuildTabStatusText(int eventCount, int recordCount, int completedCount, string loadErrorMessage)
    {
        if (!string.IsNullOrWhiteSpace(loadErrorMessage))
        {
            return $"진행 중 {eventCount:N0}개 · 기록 조회 실패";
        }

        string completedText = completedCount > 0 ? $" · 달성 {completedCount:N0}개" : string.Empty;
        return $"진행 중 {eventCount:N0}개 · 내 기록 {recordCount:N0}판{completedText}";
    }

    /// <summary>
    /// Records are ordered newest first, with ties broken by DataId ignoring case so the order is
    /// deterministic. They are cut to MaxVisibleGameRecordsPerGame before any card is built, so the
    /// per-card helpers run only for visible rows.
    /// </summary>
    private static IReadOnlyList<ClientMarketingGameRecordItem> BuildRiotGameRecords(
        string gameKind,
        IReadOnlyList<ClientMarketingMatchMetrics> metrics)
    {
        return metrics
            .OrderByDescending(item => item.EndedAtUtc)
            .ThenBy(item => item.DataId, StringComparer.OrdinalIgnoreCase)
            .Take(MaxVisibleGameRecordsPerGame)
            .Select(item => BuildRiotGameRecord(gameKind, item))
            .ToList();
    }

    /// <summary>
    /// Every field depends on HasMatchData: with data the card shows the result, mode and stats,
    /// and without it the card shows processing status, a shortened match id and the processing
    /// message.
    /// </summary>
    private static ClientMarketingGameRecordItem BuildRiotGameRecord(
        string gameKind,
        ClientMarketingMatchMetrics metrics)
    {
        // Any game kind other than "valorant" uses League naming for mode and stats, while the
        // icon, badge and right-column helpers check "league-of-legends" explicitly.
        bool isValorant = string.Equals(gameKind, "valorant", StringComparison.OrdinalIgnoreCase);
        // The result label reflects Win only when match data exists; otherwise it is the display
        // name of the processing status.
        string resultText = metrics.HasMatchData
            ? metrics.Win ? "승리" : "패배"
            : ToProcessingDisplayName(metrics.ProcessingStatus);
        string modeText = isValorant
            ? ResolveValorantGameModeDisplayName(metrics.RiotGameMode)
            : ResolveLeagueOfLegendsGameModeDisplayName(metrics);
        // A missing champion shows "-", so the subtitle always has a second part.
        string championText = string.IsNullOrWhiteSpace(metrics.ChampionName) ? "-" : metrics.ChampionName.Trim();
        // With data the title is result plus mode. Without data it is the shortened match id, or a
        // generic processing title when no match id is known yet.
        string title = metrics.HasMatchData
            ? resultText + " · " + modeText
            : string.IsNullOrWhiteSpace(metrics.RiotMatchId)
                ? "매치 처리중"
                : "매치 " + ShortenIdentifier(metrics.RiotMatchId);
        // The player name is resolved from the display name, game name and tag line; when it is
        // blank the subtitle shows only the champion text.
        string playerText = ResolvePlayerDisplayName(metrics.PlayerDisplayName, metrics.PlayerGameName, metrics.PlayerTagLine);
        string subtitle = string.IsNullOrWhiteSpace(playerText)
            ? championText
            : playerText + " · " + championText;
        // Valorant and League format stats differently; without data the processing message is
        // shown, or a default server-judging notice when that message is blank.
        string stats = metrics.HasMatchData
            ? isValorant
                ? BuildValorantRecordStatText(metrics)
                : BuildLeagueRecordStatText(metrics)
            : string.IsNullOrWhiteSpace(metrics.ProcessingMessage)
                ? "중앙 서버에서 게임 데이터를 판정 중입니다."
                : metrics.ProcessingMessage.Trim();

        // The icon and badge lists are empty unless match data exists; mini and item icons are
        // filled only for League of Legends.
        IReadOnlyList<ClientMarketingRecordIconItem> miniIcons = BuildRiotRecordMiniIcons(gameKind, metrics);
        IReadOnlyList<ClientMarketingRecordIconItem> itemIcons = BuildRiotRecordItemIcons(gameKind, metrics);
        IReadOnlyList<ClientMarketingRecordBadgeItem> badges = BuildRiotRecordBadges(gameKind, metrics, resultText, modeText);

        // Without match data the kill, death and assist strings are blank and the brush follows
        // the processing status; a champion level of zero or less shows no level text.
        return new ClientMarketingGameRecordItem(
            gameKind,
            title,
            subtitle,
            stats,
            FormatPlayedAt(metrics.EndedAtUtc),
            resultText,
            metrics.HasMatchData
                ? metrics.Win ? "#FF61D394" : "#FFFF8C8C"
                : ToProcessingBrush(metrics.ProcessingStatus),
            BuildRiotOpGgLookupUrl(gameKind, metrics),
            BuildRiotGameRecordIconSource(gameKind, metrics),
            metrics.ChampionLevel > 0
                ? metrics.ChampionLevel.ToString("N0", CultureInfo.CurrentCulture)
                : string.Empty,
            miniIcons,
            itemIcons,
            badges,
            metrics.HasMatchData ? metrics.Kills.ToString("N0", CultureInfo.CurrentCulture) : string.Empty,
            metrics.HasMatchData ? metrics.Deaths.ToString("N0", CultureInfo.CurrentCulture) : string.Empty,
            metrics.HasMatchData ? metrics.Assists.ToString("N0", CultureInfo.CurrentCulture) : string.Empty,
            BuildRiotRecordKdaSummaryText(metrics),
            BuildRiotRecordRightTopText(gameKind, metrics, modeText),
            BuildRiotRecordRightMiddleText(gameKind, metrics),
            BuildRiotRecordRightBottomText(gameKind, metrics, playerText));
    }

    /// <summary>
    /// A champion image is returned only for League of Legends with match data and a non-blank
    /// champion name; every other case gives an empty source.
    /// </summary>
    private static string BuildRiotGameRecordIconSource(
        string gameKind,
        ClientMarketingMatchMetrics metrics)
    {
        if (!string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase) ||
            !metrics.HasMatchData ||
            string.IsNullOrWhiteSpace(metrics.ChampionName))
        {
            return string.Empty;
        }

        return LeagueOfLegendsMarketingChampionCatalog.GetChampionImageUrl(metrics.ChampionName);
    }

    /// <summary>
    /// The end time is parsed once and returned with the card so callers can sort PUBG cards by
    /// time.
    /// </summary>
    private static ClientMarketingGameRecordBuildResult BuildPubgGameRecord(PubgGameDataSnapshot snapshot)
    {
        DateTime endedAtUtc = ParseUtc(snapshot.EndedAtUtc);
        string shardText = FormatPubgShard(snapshot.Shard);
        // The PUBG player name falls back to the account user name when blank.
        string playerText = string.IsNullOrWhiteSpace(snapshot.PlayerName) ? snapshot.UserName : snapshot.PlayerName;
        // These processing-state defaults stay in place unless participant stats are extracted
        // below.
        string resultText = ToProcessingDisplayName(snapshot.ProcessingStatus);
        string resultBrush = ToProcessingBrush(snapshot.ProcessingStatus);
        string title = string.IsNullOrWhiteSpace(snapshot.PubgMatchId)
            ? "매치 처리중"
            : "매치 " + ShortenIdentifier(snapshot.PubgMatchId);
        string subtitle = string.IsNullOrWhiteSpace(playerText)
            ? shardText
            : playerText.Trim() + " · " + shardText;
        string stats = string.IsNullOrWhiteSpace(snapshot.ProcessingMessage)
            ? "중앙 서버에서 PUBG 매치 데이터를 판정 중입니다."
            : snapshot.ProcessingMessage.Trim();
        // The kill, death, assist and damage slots stay blank when no participant stats are found.
        string kills = string.Empty;
        string deaths = string.Empty;
        string assists = string.Empty;
        string damage = string.Empty;
        // The bottom-right text shows the shard, falling back to the played time when the shard
        // text is blank.
        string rightBottom = string.IsNullOrWhiteSpace(shardText)
            ? FormatPlayedAt(endedAtUtc)
            : shardText;
        string topRightText = string.Empty;
        string kdaSummaryText = string.Empty;
        IReadOnlyList<ClientMarketingRecordBadgeItem> badges = Array.Empty<ClientMarketingRecordBadgeItem>();

        // The stats must be both found and non-null before any default is replaced.
        if (TryExtractPubgParticipantStats(snapshot, out PubgParticipantStats? participantStats) && participantStats is not null)
        {
            // A WinPlace of 1 gets the first-place label, zero or less reads as an unknown rank,
            // and any other place is formatted, so 7 gives "7위".
            resultText = participantStats.WinPlace == 1
                ? "치킨"
                : participantStats.WinPlace <= 0
                    ? "순위 미상"
                    : $"{participantStats.WinPlace:N0}위";
            // Only first place gets the highlight brush; every other place, unknown included,
            // shares one brush.
            resultBrush = participantStats.WinPlace == 1
                ? "#FF61D394"
                : "#FFFFD166";
            string modeText = string.IsNullOrWhiteSpace(participantStats.GameMode) ? "-" : participantStats.GameMode;
            string mapText = string.IsNullOrWhiteSpace(participantStats.MapName) ? "-" : participantStats.MapName;
            title = resultText + " · " + modeText;
            subtitle = string.IsNullOrWhiteSpace(playerText)
                ? shardText + " · " + mapText
                : $"{playerText.Trim()} · {shardText} · {mapText}";
            // Damage and survival minutes come already rounded or truncated from extraction, so N0
            // shows whole numbers.
            stats = $"킬 {participantStats.Kills:N0} · 딜 {participantStats.DamageDealt:N0} · 생존 {participantStats.PlayMinutes:N0}분";
            kills = participantStats.Kills.ToString("N0", CultureInfo.CurrentCulture);
            deaths = participantStats.Deaths.ToString("N0", CultureInfo.CurrentCulture);
            assists = participantStats.Assists.ToString("N0", CultureInfo.CurrentCulture);
            damage = $"딜 {participantStats.DamageDealt:N0}";
            // After extraction the bottom-right shows mode and minutes, the top-right shows result
            // and map, and the summary slot carries the shard text.
            rightBottom = $"{modeText} · {participantStats.PlayMinutes:N0}분";
            topRightText = resultText + " · " + mapText;
            kdaSummaryText = shardText;
            // Two badges, result then shard, are shown only when stats exist; the result badge
            // colour distinguishes first place.
            badges = new[]
            {
                new ClientMarketingRecordBadgeItem(resultText, participantStats.WinPlace == 1 ? "#FF247A5A" : "#FF66738B", "#FFFFFFFF"),
                new ClientMarketingRecordBadgeItem(shardText, "#FF4A5D78", "#FFFFFFFF")
            };
        }

        // PUBG cards have no icon source, level text or icon lists, so those slots are passed
        // empty.
        return new ClientMarketingGameRecordBuildResult(
            endedAtUtc,
            new ClientMarketingGameRecordItem(
                "pubg-battlegrounds",
                title,
                subtitle,
                stats,
                FormatPlayedAt(endedAtUtc),
                resultText,
                resultBrush,
                BuildPubgOpGgLookupUrl(snapshot),
                string.Empty,
                string.Empty,
                Array.Empty<ClientMarketingRecordIconItem>(),
                Array.Empty<ClientMarketingRecordIconItem>(),
                badges,
                kills,
                deaths,
                assists,
                damage,
                rightBottom,
                topRightText,
                kdaSummaryText));
    }

    /// <summary>
    /// With 5 kills, 2 deaths, 9 assists, CS 180 and 31 minutes this gives "KDA 5/2/9 · CS 180 ·
    /// 31분".
    /// </summary>
    private static string BuildLeagueRecordStatText(ClientMarketingMatchMetrics metrics)
    {
        return $"KDA {metrics.Kills:N0}/{metrics.Deaths:N0}/{metrics.Assists:N0} · CS {metrics.CreepScore:N0} · {metrics.PlayMinutes:N0}분";
    }

    /// <summary>
    /// The order is fixed: spell 1, spell 2, primary rune, secondary rune style. Each icon is added
    /// only if the catalog returns a non-blank URL, so the list holds zero to four entries.
    /// </summary>
    private static IReadOnlyList<ClientMarketingRecordIconItem> BuildRiotRecordMiniIcons(
        string gameKind,
        ClientMarketingMatchMetrics metrics)
    {
        if (!metrics.HasMatchData ||
            !string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<ClientMarketingRecordIconItem>();
        }

        var icons = new List<ClientMarketingRecordIconItem>();
        AddMarketingRecordIcon(
            icons,
            LeagueOfLegendsMarketingChampionCatalog.GetSummonerSpellImageUrl(metrics.SummonerSpell1Id),
            "소환사 주문 1");
        AddMarketingRecordIcon(
            icons,
            LeagueOfLegendsMarketingChampionCatalog.GetSummonerSpellImageUrl(metrics.SummonerSpell2Id),
            "소환사 주문 2");
        // A rune name is appended to its tooltip only when the catalog knows it; otherwise the
        // tooltip uses just the generic label.
        string primaryRuneName = LeagueOfLegendsMarketingChampionCatalog.GetRuneDisplayName(metrics.PrimaryRuneId);
        string secondaryRuneName = LeagueOfLegendsMarketingChampionCatalog.GetRuneDisplayName(metrics.SecondaryRuneStyleId);
        AddMarketingRecordIcon(
            icons,
            LeagueOfLegendsMarketingChampionCatalog.GetRuneImageUrl(metrics.PrimaryRuneId),
            string.IsNullOrWhiteSpace(primaryRuneName) ? "핵심 룬" : "핵심 룬: " + primaryRuneName);
        AddMarketingRecordIcon(
            icons,
            LeagueOfLegendsMarketingChampionCatalog.GetRuneImageUrl(metrics.SecondaryRuneStyleId),
            string.IsNullOrWhiteSpace(secondaryRuneName) ? "보조 룬" : "보조 룬: " + secondaryRuneName);
        return icons;
    }

    /// <summary>
    /// Zero or negative item ids are skipped and at most seven are taken. Items whose image URL is
    /// blank are dropped after that cap, so fewer than seven icons can result.
    /// </summary>
    private static IReadOnlyList<ClientMarketingRecordIconItem> BuildRiotRecordItemIcons(
        string gameKind,
        ClientMarketingMatchMetrics metrics)
    {
        if (!metrics.HasMatchData ||
            !string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase) ||
            metrics.ItemIds.Count <= 0)
        {
            return Array.Empty<ClientMarketingRecordIconItem>();
        }

        var icons = new List<ClientMarketingRecordIconItem>();
        foreach (int itemId in metrics.ItemIds.Where(itemId => itemId > 0).Take(7))
        {
            AddMarketingRecordIcon(
                icons,
                LeagueOfLegendsMarketingChampionCatalog.GetItemImageUrl(itemId),
                "아이템 " + itemId.ToString(CultureInfo.InvariantCulture));
        }

        return icons;
    }

    /// <summary>
    /// A blank source is ignored, and a kept source is trimmed, so callers can pass catalog results
    /// straight through.
    /// </summary>
    private static void AddMarketingRecordIcon(
        ICollection<ClientMarketingRecordIconItem> icons,
        string source,
        string tooltip)
    {
        if (!string.IsNullOrWhiteSpace(source))
        {
            icons.Add(new ClientMarketingRecordIconItem(source.Trim(), tooltip));
        }
    }

    /// <summary>
    /// Badges are ordered as an optional multi-kill badge, then the result badge, then the mode
    /// badge when the mode text is non-blank.
    /// </summary>
    private static IReadOnlyList<ClientMarketingRecordBadgeItem> BuildRiotRecordBadges(
        string gameKind,
        ClientMarketingMatchMetrics metrics,
        string resultText,
        string modeText)
    {
        if (!metrics.HasMatchData)
        {
            return Array.Empty<ClientMarketingRecordBadgeItem>();
        }

        var badges = new List<ClientMarketingRecordBadgeItem>();
        if (string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase))
        {
            // Only the highest multi-kill tier is shown: a game with both a penta kill and double
            // kills gets only the penta badge.
            string killBadgeText = metrics.PentaKills > 0
                ? "펜타킬"
                : metrics.QuadraKills > 0
                    ? "쿼드라킬"
                    : metrics.TripleKills > 0
                        ? "트리플킬"
                        : metrics.DoubleKills > 0
                            ? "더블킬"
                            : string.Empty;
            if (!string.IsNullOrWhiteSpace(killBadgeText))
            {
                badges.Add(new ClientMarketingRecordBadgeItem(killBadgeText, "#FFEF4667", "#FFFFFFFF"));
            }
        }

        badges.Add(new ClientMarketingRecordBadgeItem(resultText, metrics.Win ? "#FF247A5A" : "#FF7B3545", "#FFFFFFFF"));
        if (!string.IsNullOrWhiteSpace(modeText))
        {
            badges.Add(new ClientMarketingRecordBadgeItem(modeText, "#FF66738B", "#FFFFFFFF"));
        }

        return badges;
    }

    /// <summary>
    /// Zero deaths gives the perfect label instead of a ratio. Otherwise the ratio is (kills +
    /// assists) / deaths as a double, so 5 kills, 9 assists and 2 deaths give "7.00 평점".
    /// </summary>
    private static string BuildRiotRecordKdaSummaryText(ClientMarketingMatchMetrics metrics)
    {
        if (!metrics.HasMatchData)
        {
            return string.Empty;
        }

        if (metrics.Deaths <= 0)
        {
            return "Perfect 평점";
        }

        double ratio = (metrics.Kills + metrics.Assists) / Math.Max(1d, metrics.Deaths);
        return ratio.ToString("N2", CultureInfo.CurrentCulture) + " 평점";
    }

    /// <summary>
    /// Without data this is the played time. League shows the position, or the mode when no
    /// position is known, plus minutes, and falls back to the played time when minutes are zero.
    /// Other games show the mode plus the played time.
    /// </summary>
    private static string BuildRiotRecordRightTopText(
        string gameKind,
        ClientMarketingMatchMetrics metrics,
        string modeText)
    {
        if (!metrics.HasMatchData)
        {
            return FormatPlayedAt(metrics.EndedAtUtc);
        }

        if (string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase))
        {
            // TeamPosition is preferred over Lane; an unrecognized value gives an empty label,
            // which makes the caller fall back to the mode text.
            string positionDisplayName = ResolveLeaguePositionDisplayName(metrics.TeamPosition, metrics.Lane);
            string topLabel = string.IsNullOrWhiteSpace(positionDisplayName) ? modeText : positionDisplayName;
            string playTimeText = metrics.PlayMinutes > 0
                ? $"{metrics.PlayMinutes:N0}분"
                : FormatPlayedAt(metrics.EndedAtUtc);
            return string.IsNullOrWhiteSpace(topLabel)
                ? playTimeText
                : topLabel + " · " + playTimeText;
        }

        return string.IsNullOrWhiteSpace(modeText)
            ? FormatPlayedAt(metrics.EndedAtUtc)
            : modeText + " · " + FormatPlayedAt(metrics.EndedAtUtc);
    }

    /// <summary>
    /// For League, CS per minute is appended only when positive, so CS 180 over 30 minutes gives
    /// "CS 180 (6.0)". For other games CreepScore holds the score and is shown only when above
    /// zero.
    /// </summary>
    private static string BuildRiotRecordRightMiddleText(
        string gameKind,
        ClientMarketingMatchMetrics metrics)
    {
        if (!metrics.HasMatchData)
        {
            return string.Empty;
        }

        if (string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase))
        {
            double creepPerMinute = metrics.PlayMinutes > 0
                ? metrics.CreepScore / Math.Max(1d, metrics.PlayMinutes)
                : 0d;
            return creepPerMinute > 0d
                ? $"CS {metrics.CreepScore:N0} ({creepPerMinute.ToString("N1", CultureInfo.CurrentCulture)})"
                : $"CS {metrics.CreepScore:N0}";
        }

        return metrics.CreepScore > 0
            ? $"점수 {metrics.CreepScore:N0}"
            : string.Empty;
    }

    /// <summary>
    /// League shows champion damage when positive and the played time otherwise; other games show
    /// the trimmed player name, or the played time when the name is blank.
    /// </summary>
    private static string BuildRiotRecordRightBottomText(
        string gameKind,
        ClientMarketingMatchMetrics metrics,
        string playerName)
    {
        if (!metrics.HasMatchData)
        {
            return string.Empty;
        }

        if (string.Equals(gameKind, "league-of-legends", StringComparison.OrdinalIgnoreCase))
        {
            return metrics.DamageDealtToChampions > 0
                ? $"챔피언 피해 {metrics.DamageDealtToChampions:N0}"
                : FormatPlayedAt(metrics.EndedAtUtc);
        }

        return string.IsNullOrWhiteSpace(playerName)
            ? FormatPlayedAt(metrics.EndedAtUtc)
            : playerName.Trim();
    }

    /// <summary>
    /// Matching is on the trimmed upper-invariant value, so "middle", "MID" and "Mid" all give the
    /// same label, and unknown positions give an empty string.
    /// </summary>
    private static string ResolveLeaguePositionDisplayName(string teamPosition, string lane)
    {
        string normalized = (string.IsNullOrWhiteSpace(teamPosition) ? lane : teamPosition).Trim().ToUpperInvariant();
        return normalized switch
        {
            "TOP" => "탑",
            "JUNGLE" => "정글",
            "MID" or "MIDDLE" => "미드",
            "BOT" or "BOTTOM" => "원딜",
            "UTILITY" or "SUPPORT" => "서폿",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Valorant stores the match score in CreepScore. Rounds come from NumberStats["roundsPlayed"],
    /// rounded to the nearest integer: 23.0 gives " · 23R", and a missing or zero value omits the
    /// rounds part.
    /// </summary>
    private static string BuildValorantRecordStatText(ClientMarketingMatchMetrics metrics)
    {
        int score = metrics.CreepScore;
        int roundsPlayed = metrics.NumberStats.TryGetValue("roundsPlayed", out double roundValue)
            ? (int)Math.Round(roundValue)
            : 0;
        string roundText = roundsPlayed > 0 ? $" · {roundsPlayed:N0}R" : string.Empty;
        return $"KDA {metrics.Kills:N0}/{metrics.Deaths:N0}/{metrics.Assists:N0} · 점수 {score:N0}" + roundText;
    }

    /// <summary>
    /// When CurrentDetailSummary exists it alone decides the result: its JSON is deserialized,
    /// empty JSON returns false, and neither the replay nor the match JSON is tried. Otherwise the
    /// local replay is tried first, then the raw match JSON. A document passed in sharedDocument is
    /// used but not disposed; otherwise one is parsed here and disposed when the method leaves.
    /// </summary>
    private static bool TryExtractPubgParticipantStats(PubgGameDataSnapshot snapshot, out PubgParticipantStats? stats, JsonDocument? sharedDocument = null)
    {
        if (snapshot.CurrentDetailSummary is not null)
        {
            stats = string.IsNullOrEmpty(snapshot.CurrentDetailSummary.PubgDisplayStatsJson)
                ? null
                : JsonSerializer.Deserialize<PubgParticipantStats>(snapshot.CurrentDetailSummary.PubgDisplayStatsJson);
            return stats is not null;
        }

        stats = new PubgParticipantStats(0, 0, 0, 0, 0, 0, string.Empty, string.Empty, string.Empty, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        if (TryExtractPubgLocalReplayParticipantStats(snapshot, out stats))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(snapshot.PubgMatchDataJson))
        {
            return false;
        }

        try
        {
            using JsonDocument? ownedDocument = sharedDocument is null
                ? JsonDocument.Parse(snapshot.PubgMatchDataJson)
                : null;
            JsonElement root = (sharedDocument ?? ownedDocument!).RootElement;
            string gameMode = string.Empty;
            string mapName = string.Empty;
            // Mode and map are read from data.attributes; if either level is missing they stay
            // empty and extraction continues.
            if (TryGetProperty(root, "data", out JsonElement data) && TryGetProperty(data, "attributes", out JsonElement dataAttributes))
            {
                gameMode = GetString(dataAttributes, "gameMode");
                mapName = GetString(dataAttributes, "mapName");
            }
            // Participant stats are found only in the "included" array, so a missing or non-array
            // value ends the attempt.
            if (!TryGetProperty(root, "included", out JsonElement included) || included.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            JsonElement statsElement = default;
            bool found = false;
            // The first matching participant wins. When both the entry's playerId and the
            // snapshot's AccountId are non-blank, only the id is compared and the name is ignored;
            // otherwise the name is compared ignoring case.
            foreach (JsonElement item in included.EnumerateArray())
            {
                if (!string.Equals(GetString(item, "type"), "participant", StringComparison.OrdinalIgnoreCase) ||
                    !TryGetProperty(item, "attributes", out JsonElement participantAttributes) ||
                    !TryGetProperty(participantAttributes, "stats", out JsonElement participantStats))
                {
                    continue;
                }

                string playerId = GetString(participantStats, "playerId");
                string playerName = GetString(participantStats, "name");
                if (!string.IsNullOrWhiteSpace(playerId) && !string.IsNullOrWhiteSpace(snapshot.AccountId))
                {
                    if (!EqualsIgnoreCase(playerId, snapshot.AccountId))
                    {
                        continue;
                    }

                    statsElement = participantStats;
                    found = true;
                    break;
                }

                if (EqualsIgnoreCase(playerName, snapshot.PlayerName))
                {
                    statsElement = participantStats;
                    found = true;
                    break;
                }
            }

            // Beyond the found flag, the stats element must be a JSON object before numeric fields
            // are read.
            if (!found || statsElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A negative winPlace becomes 0, which displays as an unknown rank. Survival seconds
            // are truncated to whole minutes, so 1325.7 seconds gives 22.
            int winPlace = Math.Max(0, GetInt(statsElement, "winPlace"));
            int playMinutes = (int)(Math.Max(0d, GetDouble(statsElement, "timeSurvived")) / 60d);
            // Any deathType other than "alive", including a missing one, counts as one death, so
            // deaths is only ever 0 or 1 on this path.
            bool died = !string.Equals(GetString(statsElement, "deathType"), "alive", StringComparison.OrdinalIgnoreCase);
            stats = new PubgParticipantStats(
                GetInt(statsElement, "kills"),
                died ? 1 : 0,
                GetInt(statsElement, "assists"),
                Math.Max(0d, Math.Round(GetDouble(statsElement, "damageDealt"))),
                winPlace,
                Math.Max(0, playMinutes),
                gameMode,
                mapName,
                NormalizePubgShardForMetric(snapshot.Shard),
                GetInt(statsElement, "DBNOs"),
                GetInt(statsElement, "headshotKills"),
                Math.Max(0d, Math.Round(GetDouble(statsElement, "longestKill"))),
                GetInt(statsElement, "heals"),
                GetInt(statsElement, "boosts"),
                GetInt(statsElement, "revives"),
                Math.Max(0d, Math.Round(GetDouble(statsElement, "walkDistance"))),
                Math.Max(0d, Math.Round(GetDouble(statsElement, "rideDistance"))),
                Math.Max(0d, Math.Round(GetDouble(statsElement, "swimDistance"))));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parsing of the replay JSON is delegated to PubgLocalReplayData.TryReadStats, which matches
    /// the player by name and account id. The replay's own shard is preferred over the snapshot's,
    /// and either is normalized the same way as on the match-JSON path.
    /// </summary>
    private static bool TryExtractPubgLocalReplayParticipantStats(PubgGameDataSnapshot snapshot, out PubgParticipantStats? stats)
    {
        stats = new PubgParticipantStats(0, 0, 0, 0, 0, 0, string.Empty, string.Empty, string.Empty, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        if (!PubgLocalReplayData.TryReadStats(snapshot.LocalGameDataJson, snapshot.PlayerName, snapshot.AccountId, out PubgLocalReplayStats raw))
        {
            return false;
        }

        stats = new PubgParticipantStats(
            raw.Kills,
            raw.Deaths,
            raw.Assists,
            raw.DamageDealt,
            raw.WinPlace,
            raw.PlayMinutes,
            raw.GameMode,
            raw.MapName,
            NormalizePubgShardForMetric(string.IsNullOrWhiteSpace(raw.Shard) ? snapshot.Shard : raw.Shard),
            raw.Dbnos,
            raw.HeadshotKills,
            raw.LongestKill,
            raw.Heals,
            raw.Boosts,
            raw.Revives,
            raw.WalkDistance,
            raw.RideDistance,
            raw.SwimDistance);
        return true;
    }
}
