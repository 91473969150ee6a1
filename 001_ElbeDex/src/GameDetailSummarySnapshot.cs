/*
 * Holds a game detail summary's metric JSON strings, game-type flags and optional source snapshot;
 * all but the two metric strings have defaults.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed record GameDetailSummarySnapshot(
    string? OfficialMetricsJson, string? DisplayMetricsJson,
    bool IsAllowedLeague = false, bool IsTeamfightTactics = false,
    bool IsConfirmedLocalReplay = false, bool HasProviderMatchData = false,
    string PubgDisplayStatsJson = "",
    GameDetailSummarySourceSnapshot? Source = null);
