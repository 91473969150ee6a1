/*
 * Holds one reward candidate's identity fields positionally; the consent time and source match are
 * optional init-only strings that default to empty.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// レガシーのゲーム報酬ミッション再登録候補のスナップショット。
/// </summary>
public sealed record LegacyGameMissionRewardCandidateSnapshot(
    string MemberId,
    string PcNumber,
    string SourceDataId,
    int RewardOccurrenceIndex,
    int RewardRank)
{
    public string ConsentAtUtc { get; init; } = "";
    public string SourceMatchId { get; init; } = "";
}
