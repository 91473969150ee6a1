/*
 * Decides whether a stored game detail summary is still valid for League, Valorant and PUBG
 * records, and defines the records the client shows for mission tiers and leaderboards. Each game
 * record is reduced to a source snapshot of its identifying fields. A stored summary counts as
 * current only when its recorded source equals a freshly built one and the record holds no raw
 * match or local JSON. A resolver modifier lets JSON deserialization fill detailSummary through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;

namespace ElbeDex
{
    /// <summary>
    /// 전적 실제 입력값에만 상세 요약을 확인한다.
    /// 누락되거나 변경된 입력값은 원본 보존 가능 경로에서 기존 방식으로 보완한다.
    /// </summary>
    public sealed record GameDetailSummarySourceSnapshot(
        string DataId, string SessionId, string MatchId, string Participant, string StartedAtUtc, string EndedAtUtc,
        bool CompletedNormally);

    internal static class GameDetailSummaryStorage
    {
        /// <summary>
        /// Participant is the PUUID when one is present; otherwise it is game name and display name
        /// joined by "#", so an empty PUUID with names "A" and "B" gives "A#B".
        /// </summary>
        internal static GameDetailSummarySourceSnapshot Source(RiotLeagueGameDataSnapshot r) =>
            new(r.DataId, r.SessionId, r.RiotMatchId,
                string.IsNullOrEmpty(r.SummonerPuuid) ? r.SummonerGameName + "#" + r.SummonerDisplayName : r.SummonerPuuid,
                r.StartedAtUtc, r.EndedAtUtc, r.CompletedNormally);
        internal static GameDetailSummarySourceSnapshot Source(RiotValorantGameDataSnapshot r) =>
            new(r.DataId, r.SessionId, r.RiotMatchId,
                string.IsNullOrEmpty(r.PlayerPuuid) ? r.PlayerGameName + "#" + r.PlayerDisplayName : r.PlayerPuuid,
                r.StartedAtUtc, r.EndedAtUtc, r.CompletedNormally);
        /// <summary>
        /// PUBG has no fallback: account ID, player name and shard are always joined with "#".
        /// </summary>
        internal static GameDetailSummarySourceSnapshot Source(PubgGameDataSnapshot r) =>
            new(r.DataId, r.SessionId, r.PubgMatchId, r.AccountId + "#" + r.PlayerName + "#" + r.Shard,
                r.StartedAtUtc, r.EndedAtUtc, r.CompletedNormally);
        internal static GameDetailSummarySnapshot Current(RiotLeagueGameDataSnapshot r)
        {
            var s = r.DetailSummary;
            // Record equality compares all seven source fields, so any changed field yields null,
            // as does any non-blank raw match or local JSON.
            return s != null && string.IsNullOrWhiteSpace(r.RiotMatchDataJson) &&
                string.IsNullOrWhiteSpace(r.LocalGameDataJson) && s.Source == Source(r) ? s : null;
        }
        internal static GameDetailSummarySnapshot Current(RiotValorantGameDataSnapshot r)
        {
            var s = r.DetailSummary;
            return s != null && string.IsNullOrWhiteSpace(r.RiotMatchDataJson) &&
                string.IsNullOrWhiteSpace(r.LocalGameDataJson) && s.Source == Source(r) ? s : null;
        }
        internal static GameDetailSummarySnapshot Current(PubgGameDataSnapshot r)
        {
            var s = r.DetailSummary;
            return s != null && string.IsNullOrWhiteSpace(r.PubgMatchDataJson) &&
                string.IsNullOrWhiteSpace(r.LocalGameDataJson) && s.Source == Source(r) ? s : null;
        }
        internal static IJsonTypeInfoResolver CreateResolver() => new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    // Every other type keeps the default contract unchanged.
                    if (info.Type != typeof(RiotLeagueGameDataSnapshot) && info.Type != typeof(RiotValorantGameDataSnapshot) && info.Type != typeof(PubgGameDataSnapshot)) return;
                    // Single throws unless the contract has exactly one property whose JSON name
                    // is exactly detailSummary.
                    var property = info.Properties.Single(p => p.Name == "detailSummary");
                    var setter = info.Type.GetProperty("DetailSummary")!;
                    // The deserialized value is written through reflection on the CLR property
                    // DetailSummary rather than through the default setter.
                    property.Set = (record, value) => setter.SetValue(record, value);
                }
            }
        };
    }

    #region 미션 순위표 조회
    /// <summary>미션 배지 상세 조회에 필요한 단계와 순위는 서버가 확정하고, 클라이언트는 이 값을 화면에 표시하기만 한다.</summary>
    public sealed record GameMissionClientTierSnapshot(
        string TierId,
        double TargetValue,
        bool IsAchieved,
        bool IsPaid,
        string RewardText);

    public sealed record GameMissionClientLeaderboardItem(
        int Rank,
        string PlayerName,
        double Score,
        int GameCount,
        bool IsMe);

    /// <summary>
    /// Score, rank, tiers and leaderboard arrive as the server computed them; nothing here
    /// recalculates or checks them against MinimumGames or IsFinalized.
    /// </summary>
    public sealed record GameMissionClientProgressSnapshot(
        string Structure,
        string PeriodKey,
        string MetricName,
        double Score,
        int Rank,
        int GameCount,
        int MinimumGames,
        bool IsFinalized,
        bool IsPaid,
        IReadOnlyList<GameMissionClientTierSnapshot> Tiers,
        IReadOnlyList<GameMissionClientLeaderboardItem> Leaderboard);
    #endregion
}
