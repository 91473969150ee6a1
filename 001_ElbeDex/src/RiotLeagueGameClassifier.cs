using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Tells League of Legends games the store keeps from other Riot client games (Teamfight Tactics
/// runs in the same client) and remakes from played games.
/// </summary>
public static class RiotLeagueGameClassifier
{
    /// <summary>A game that ended before five minutes was remade, not played.</summary>
    public const int RemakeMaxDurationSeconds = 300;

    private static readonly HashSet<int> TeamfightTacticsQueueIds =
        [1090, 1100, 1110, 1111, 1130, 1150, 1160, 1170, 1180, 1190, 1200, 1210, 1220, 6000, 6100];

    public static bool IsLeagueRemakeDurationSeconds(int durationSeconds)
        => durationSeconds > 0 && durationSeconds < RemakeMaxDurationSeconds;

    /// <summary>
    /// A record is kept unless its data shows another game. Once the raw data is summarized, the
    /// summary's verdict stands.
    /// </summary>
    public static bool IsAllowedLeagueGameData(RiotLeagueGameDataSnapshot snapshot)
        => snapshot.CurrentDetailSummary is { } summary
            ? summary.IsAllowedLeague
            : !IsTeamfightTacticsGameData(snapshot);

    public static bool IsTeamfightTacticsGameData(RiotLeagueGameDataSnapshot snapshot)
        => snapshot.CurrentDetailSummary is { } summary
            ? summary.IsTeamfightTactics
            : IsTeamfightTacticsJson(snapshot.RiotMatchDataJson) || IsTeamfightTacticsJson(snapshot.LocalGameDataJson);

    /// <summary>
    /// Looks at the game mode and queue in the match data ("info"), the local client data
    /// ("gameData", "gameData.queue") and the root.
    /// </summary>
    private static bool IsTeamfightTacticsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var scopes = new List<JsonElement> { root };
            if (Child(root, "info") is { } info) scopes.Add(info);
            if (Child(root, "gameData") is { } gameData)
            {
                scopes.Add(gameData);
                if (Child(gameData, "queue") is { } queue) scopes.Add(queue);
            }

            return scopes.Any(scope =>
                string.Equals(Text(scope, "gameMode"), "TFT", StringComparison.OrdinalIgnoreCase)
                || Child(scope, "tft_set_number") is not null
                || TeamfightTacticsQueueIds.Contains(Int(scope, "queueId"))
                || TeamfightTacticsQueueIds.Contains(Int(scope, "queue_id")));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static JsonElement? Child(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    private static string Text(JsonElement element, string name)
        => Child(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? string.Empty : string.Empty;

    private static int Int(JsonElement element, string name)
        => Child(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : 0;
}
