/*
 * Turns a member's game-mission evaluation into the progress item the client shows. SelectPeriod
 * picks which evaluation period to display. Build combines the event's mission definition, that
 * evaluation and the member's granted payouts into state text, tier flags, a leaderboard and a
 * progress percentage. RewardText formats reward lists for both tiers and rank prizes. No state is
 * shared between calls.
 */
using System.Globalization;

namespace ElbeDex;

public static class GameMissionClientProjection
{
    /// <summary>
    /// Tries three passes, and the first non-null result wins. The first is the period whose parsed
    /// start is at or before now and whose end is after it. The second is the period listing this
    /// member. The third is any period. Each pass takes the greatest StartsAtUtc by ordinal string
    /// order. Periods with unparseable dates are skipped only in the first pass, and an empty list
    /// yields null.
    /// </summary>
    public static GameMissionEvaluationSnapshot? SelectPeriod(IReadOnlyList<GameMissionEvaluationSnapshot> periods, string memberId, DateTime utcNow)
    {
        return periods.Where(p => DateTimeOffset.TryParse(p.StartsAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a) && DateTimeOffset.TryParse(p.EndsAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var b) && GameMissionDefaults.AsUtc(utcNow) >= a.UtcDateTime && GameMissionDefaults.AsUtc(utcNow) < b.UtcDateTime)
                .OrderByDescending(p => p.StartsAtUtc, StringComparer.Ordinal).FirstOrDefault()
            ?? periods.Where(p => p.Members.Any(m => string.Equals(m.MemberId, memberId, StringComparison.OrdinalIgnoreCase))).OrderByDescending(p => p.StartsAtUtc, StringComparer.Ordinal).FirstOrDefault()
            ?? periods.OrderByDescending(p => p.StartsAtUtc, StringComparer.Ordinal).FirstOrDefault();
    }

    public static ClientMarketingEventProgressItem Build(string gameKind, LeagueOfLegendsMarketingEventSnapshot item, GameMissionEvaluationSnapshot evaluation, string memberId, IReadOnlyList<MarketingRewardPayoutSnapshot> payouts, bool isFinalized, Func<string, int, bool>? isGroupPaid = null)
    {
        // Build works only for events that carry a tiered or ranked mission.
        var mission = item.GameMission ?? throw new ArgumentException("단계/순위 미션이 필요합니다.");
        var member = evaluation.Members.FirstOrDefault(m => string.Equals(m.MemberId, memberId, StringComparison.OrdinalIgnoreCase));
        // Any Structure other than "rank" is handled as a tiered (ladder) mission.
        var ranking = mission.Structure == "rank";
        var metric = ranking ? mission.Ranking!.ScoreMetric : mission.ProgressMetric;
        var metricName = GameMissionMetrics.DisplayName(metric);
        var unit = GameMissionMetrics.Unit(metric);
        // Only granted payouts for this game, event, member and evaluation period count towards
        // "paid".
        var received = payouts.Where(p => string.Equals(p.GameKind, gameKind, StringComparison.OrdinalIgnoreCase) && string.Equals(p.EventId, item.EventId, StringComparison.OrdinalIgnoreCase) && string.Equals(p.MemberId, memberId, StringComparison.OrdinalIgnoreCase) && p.GameMissionPeriodKey == evaluation.PeriodKey && p.Status == "granted").ToArray();
        // Without the callback, a tier is paid when its prize-rank-0 payouts cover at least as
        // many distinct positive reward slots as the tier has rewards. For example, slots 1, 1 and
        // 2 against two rewards count as paid. A tier with no rewards is always paid.
        var tiers = (mission.Tiers ?? []).Select(t => new GameMissionClientTierSnapshot(t.TierId, t.TargetValue, member?.AchievedTierIds.Contains(t.TierId, StringComparer.OrdinalIgnoreCase) == true, isGroupPaid?.Invoke(t.TierId, 0) ?? received.Where(p => p.GameMissionTierId == t.TierId && p.GameMissionPrizeRank == 0).Select(p => p.GameMissionRewardSlot).Where(slot => slot > 0).Distinct().Count() >= (t.Rewards ?? []).Count, RewardText(t.Rewards ?? []))).ToList();
        // A prize applies only to a rank-eligible member whose rank matches a configured prize.
        var prize = ranking && member?.IsRankEligible == true ? (mission.Ranking!.Prizes ?? []).FirstOrDefault(p => p.Rank == member.Rank) : null;
        // A ranking is complete only once finalized with a prize. A ladder is complete only when
        // it has tiers and every one is achieved.
        var complete = ranking ? isFinalized && prize is not null : tiers.Count > 0 && tiers.All(t => t.IsAchieved);
        // Rank prizes are matched on an empty tier id. For a ladder, at least one tier must be
        // achieved, and every achieved tier must be paid.
        var paid = ranking ? prize is not null && (isGroupPaid?.Invoke("", prize.Rank) ?? received.Where(p => p.GameMissionTierId == "" && p.GameMissionPrizeRank == prize.Rank).Select(p => p.GameMissionRewardSlot).Where(slot => slot > 0).Distinct().Count() >= (prize.Rewards ?? []).Count) : tiers.Any(t => t.IsAchieved) && tiers.Where(t => t.IsAchieved).All(t => t.IsPaid);
        var value = member?.ProgressValue ?? 0;
        var valueText = value.ToString("0.##", CultureInfo.CurrentCulture);
        var minimumGames = mission.Ranking?.MinimumGames ?? 0;
        // Finalization decides the ranking state before the period end does. A ladder checks
        // completion, then payment, then the period end.
        var state = ranking ? (isFinalized ? prize is null ? "대회 종료" : paid ? "순위 확정 · 지급 완료" : "순위 확정 · 지급 대기" : evaluation.IsEnded ? "경기 확인 중" : "순위 경쟁 중") : (complete ? paid ? "모든 단계 지급 완료" : "모든 단계 달성" : evaluation.IsEnded ? "집계 기간 종료" : "단계 도전 중");
        var detail = ranking ? $"{metricName} {valueText} · {(member?.IsRankEligible == true ? $"내 순위 {member.Rank}위" : $"최소 {minimumGames}판 참여 필요")} · {member?.GameCount ?? 0}판" : $"{valueText}{unit} · {tiers.Count(t => t.IsAchieved)}/{tiers.Count}단계 달성";
        // Lists the top three rank-eligible members for the ranking helper text.
        var leaders = string.Join(" · ", evaluation.Members.Where(m => m.IsRankEligible).OrderBy(m => m.Rank).Take(3).Select(m => $"{m.Rank}위 {m.PlayerDisplayName} {m.ProgressValue:0.##}"));
        var helper = ranking ? $"최소 {minimumGames}판 · 동점이면 판 수가 적은 회원 우선 · 종료 후 자동 지급" + (leaders.Length > 0 ? "\n" + leaders : "") : string.Join(" / ", tiers.Select((t, i) => $"{i + 1}단계 {t.TargetValue:0.##}{unit} → {t.RewardText}{(t.IsPaid ? " (지급 완료)" : "")}"));
        var reward = ranking ? string.Join(" / ", (mission.Ranking!.Prizes ?? []).Select(p => $"{p.Rank}위 {RewardText(p.Rewards ?? [])}")) : string.Join(" / ", tiers.Select((t, i) => $"{i + 1}단계 {t.RewardText}"));
        // The ranking filter sits inside Where, so ladder missions always get an empty
        // leaderboard.
        var leaderboard = evaluation.Members.Where(m => ranking && m.IsRankEligible).OrderBy(m => m.Rank).Take(10).Select(m => new GameMissionClientLeaderboardItem(m.Rank, m.PlayerDisplayName, m.ProgressValue, m.GameCount, string.Equals(m.MemberId, memberId, StringComparison.OrdinalIgnoreCase))).ToList();
        var gameStatus = new GameMissionClientProgressSnapshot(mission.Structure, evaluation.PeriodKey, metricName, value, member?.Rank ?? 0, member?.GameCount ?? 0, minimumGames, isFinalized, paid, tiers, leaderboard);
        // Ladder progress divides by the last tier's target in list order, floored at 1. For
        // example, a value of 3 against a last target of 5 gives 60. Ranking shows only 0 or 100.
        // The ARGB color is chosen by game kind.
        return new ClientMarketingEventProgressItem(item.EventId, item.MissionTitle, item.MissionDescription, state, detail, helper, reward, item.StartsAtLocal + " ~ " + item.EndsAtLocal, member?.LastPlayedAtUtc ?? "", ranking ? (complete ? 100 : 0) : Math.Clamp(value / Math.Max(1, tiers.LastOrDefault()?.TargetValue ?? 1) * 100, 0, 100), gameKind == "valorant" ? "#FFFF4655" : gameKind == "pubg-battlegrounds" ? "#FFF2A900" : "#FFC89B3C", complete, [], 0, [], item.MissionType, "once", gameStatus, false, "", 0, 0, "", false, false, true, 0);
    }

    /// <summary>
    /// For each reward type, the larger of Amount and the type-specific field is shown. A blank
    /// product name falls back to the coupon name. Any unrecognised type is formatted as service
    /// minutes.
    /// </summary>
    public static string RewardText(IEnumerable<LeagueOfLegendsMarketingRewardSnapshot> rewards)
        => string.Join(" + ", rewards.Select(r => r.RewardType == "product" ? $"{(string.IsNullOrWhiteSpace(r.ProductName) ? r.ProductCouponName : r.ProductName)} ×{Math.Max(r.Amount, r.ProductCouponQuantity)}" : r.RewardType == "mileage" ? $"{Math.Max(r.Amount, r.MileageAmount):N0}P" : r.RewardType == "product-mileage" ? $"상품마일리지 {Math.Max(r.Amount, r.MileageAmount):N0}P" : $"시간 {Math.Max(r.Amount, r.ServiceTimeMinutes):N0}분"));
}
