using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    /// <summary>
    /// A record that ended more than GameDetailRetentionDays before utcNow gives up its raw match
    /// and local JSON for a summary of the metrics read from them. The same instance comes back
    /// when there is nothing to slim.
    /// </summary>
    public static RiotLeagueGameDataSnapshot SummarizeGameDetails(RiotLeagueGameDataSnapshot snapshot, DateTime utcNow)
    {
        if (!ShouldSummarize(snapshot.RiotMatchDataJson, snapshot.LocalGameDataJson, snapshot.EndedAtUtc, utcNow))
        {
            return snapshot;
        }

        var summary = new GameDetailSummarySnapshot(
            JsonSerializer.Serialize(ExtractOfficialLeagueGameMissionMetrics(snapshot)),
            JsonSerializer.Serialize(ExtractLeagueOfLegendsMatchMetrics(snapshot)),
            IsAllowedLeague: RiotLeagueGameClassifier.IsAllowedLeagueGameData(snapshot),
            IsTeamfightTactics: RiotLeagueGameClassifier.IsTeamfightTacticsGameData(snapshot),
            HasProviderMatchData: !string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson));
        var slimmed = snapshot with { RiotMatchDataJson = string.Empty, LocalGameDataJson = string.Empty };
        return slimmed with { DetailSummary = summary with { Source = GameDetailSummaryStorage.Source(slimmed) } };
    }

    public static RiotValorantGameDataSnapshot SummarizeGameDetails(RiotValorantGameDataSnapshot snapshot, DateTime utcNow)
    {
        if (!ShouldSummarize(snapshot.RiotMatchDataJson, snapshot.LocalGameDataJson, snapshot.EndedAtUtc, utcNow))
        {
            return snapshot;
        }

        var summary = new GameDetailSummarySnapshot(
            JsonSerializer.Serialize(ExtractOfficialValorantGameMissionMetrics(snapshot)),
            JsonSerializer.Serialize(ExtractValorantMatchMetrics(snapshot)),
            HasProviderMatchData: !string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson));
        var slimmed = snapshot with { RiotMatchDataJson = string.Empty, LocalGameDataJson = string.Empty };
        return slimmed with { DetailSummary = summary with { Source = GameDetailSummaryStorage.Source(slimmed) } };
    }

    public static PubgGameDataSnapshot SummarizeGameDetails(PubgGameDataSnapshot snapshot, DateTime utcNow)
    {
        if (!ShouldSummarize(snapshot.PubgMatchDataJson, snapshot.LocalGameDataJson, snapshot.EndedAtUtc, utcNow))
        {
            return snapshot;
        }

        var summary = new GameDetailSummarySnapshot(
            JsonSerializer.Serialize(ExtractOfficialPubgGameMissionMetrics(snapshot)),
            JsonSerializer.Serialize(ExtractPubgMatchMetrics(snapshot)),
            IsConfirmedLocalReplay: PubgSubmissionRules.IsConfirmedLocalReplayGameData(snapshot),
            HasProviderMatchData: !string.IsNullOrWhiteSpace(snapshot.PubgMatchDataJson),
            PubgDisplayStatsJson: TryExtractPubgParticipantStats(snapshot, out var stats) && stats is not null
                ? JsonSerializer.Serialize(stats)
                : string.Empty);
        var slimmed = snapshot with { PubgMatchDataJson = string.Empty, LocalGameDataJson = string.Empty };
        return slimmed with { DetailSummary = summary with { Source = GameDetailSummaryStorage.Source(slimmed) } };
    }

    /// <summary>
    /// Only records with raw JSON left and a known end older than the retention window are slimmed.
    /// </summary>
    private static bool ShouldSummarize(string? matchJson, string? localJson, string? endedAtUtc, DateTime utcNow)
    {
        var ended = ParseUtc(endedAtUtc);
        return (!string.IsNullOrWhiteSpace(matchJson) || !string.IsNullOrWhiteSpace(localJson))
            && ended > DateTime.MinValue
            && ended < GameMissionDefaults.AsUtc(utcNow).AddDays(-GameDetailRetentionDays);
    }

    /// <summary>
    /// Reads the metrics kept in a summary: the official ones when the caller needs trusted data,
    /// the display ones otherwise. Null when there is no summary or it cannot be read.
    /// </summary>
    private static ClientMarketingMatchMetrics? ReadArchivedMetric(GameDetailSummarySnapshot? summary, bool trustedSummary)
    {
        var json = trustedSummary ? summary?.OfficialMetricsJson : summary?.DisplayMetricsJson;
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var metric = JsonSerializer.Deserialize<ClientMarketingMatchMetrics>(json);
            // The stat maps are looked up ignoring case, as when they were first extracted.
            return metric is null ? null : metric with
            {
                NumberStats = new Dictionary<string, double>(metric.NumberStats ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase),
                TextStats = new Dictionary<string, string>(metric.TextStats ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                BooleanStats = new Dictionary<string, bool>(metric.BooleanStats ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase)
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Official League metrics: the match must name the record's player, match id and times, as
    /// checked by ValidateOfficialLeagueGameMissionMetrics. A trusted summary is used as it is.
    /// </summary>
    private static ClientMarketingMatchMetrics ExtractOfficialLeagueGameMissionMetrics(RiotLeagueGameDataSnapshot snapshot)
    {
        var archivedMetric = ReadArchivedMetric(snapshot.CurrentDetailSummary, trustedSummary: true);
        if (archivedMetric != null)
        {
            return archivedMetric with
            {
                DataId = snapshot.DataId,
                UserName = snapshot.UserName,
                ProcessingStatus = snapshot.ProcessingStatus
            };
        }

        // As for Valorant, a known puuid is the only way the player may be matched.
        var identity = string.IsNullOrWhiteSpace(snapshot.SummonerPuuid)
            ? snapshot
            : snapshot with { SummonerDisplayName = "", SummonerGameName = "" };
        JsonDocument? document = null;
        try
        {
            var metric = ReadLeagueOfLegendsMatchMetrics(identity, out document) with
            {
                PlayerDisplayName = snapshot.SummonerDisplayName,
                PlayerGameName = snapshot.SummonerGameName
            };
            return metric.HasMatchData && document is not null
                ? ValidateOfficialLeagueGameMissionMetrics(snapshot, metric, document.RootElement)
                : metric with { HasMatchData = false };
        }
        finally
        {
            document?.Dispose();
        }
    }

    private static List<ClientMarketingMatchMetrics> ExtractGameMissionMetrics(
        string gameKind,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords,
        IReadOnlyList<RiotValorantGameDataSnapshot>? valorantRecords,
        IReadOnlyList<PubgGameDataSnapshot>? pubgRecords)
    {
        return MarketingGameKinds.Normalize(gameKind) switch
        {
            MarketingGameKinds.Valorant => (valorantRecords ?? Array.Empty<RiotValorantGameDataSnapshot>())
                .Select(ExtractOfficialValorantGameMissionMetrics).ToList(),
            MarketingGameKinds.PubgBattlegrounds => (pubgRecords ?? Array.Empty<PubgGameDataSnapshot>())
                .Select(ExtractOfficialPubgGameMissionMetrics).ToList(),
            _ => (leagueRecords ?? Array.Empty<RiotLeagueGameDataSnapshot>())
                .Select(ExtractOfficialLeagueGameMissionMetrics).ToList()
        };
    }

    /// <summary>
    /// Every period of the event from its first day up to today (Korean dates), oldest first. An
    /// event-scoped mission has the single "event" period.
    /// </summary>
    private static IReadOnlyList<GameMissionEvaluationSnapshot> EvaluateGameMissionPeriodsCore(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        DateTime now,
        IReadOnlyList<ClientMarketingMatchMetrics> metrics,
        IReadOnlyDictionary<string, DateTime>? consentCutoffs)
    {
        var utcNow = GameMissionDefaults.AsUtc(now);
        var scope = eventItem.GameMission!.Scope;
        var periodKeys = new List<string>();
        if (scope == "event")
        {
            periodKeys.Add("event");
        }
        else if (GameMissionDefaults.TryParseKoreanDate(eventItem.StartsAtLocal, out var rangeStart)
            && GameMissionDefaults.TryParseKoreanDate(eventItem.EndsAtLocal, out var rangeEnd))
        {
            var today = GameMissionDefaults.KoreanDate(utcNow);
            var last = today < rangeEnd ? today : rangeEnd;
            for (var day = rangeStart; day <= last; day = day.AddDays(1))
            {
                var key = GameMissionPeriodKey(scope, day);
                if (periodKeys.Count == 0 || periodKeys[^1] != key)
                {
                    periodKeys.Add(key);
                }
            }
        }

        // A period the core cannot place in the event range comes back without a start and is left out.
        return periodKeys
            .Select(key => EvaluateGameMissionCore(gameKind, eventItem, utcNow, metrics, key, consentCutoffs))
            .Where(evaluation => evaluation.StartsAtUtc.Length > 0)
            .ToList();
    }
}
