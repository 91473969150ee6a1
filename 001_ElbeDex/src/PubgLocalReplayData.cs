namespace ElbeDex;

/// <summary>
/// Reads the LocalGameDataJson the seat client builds from a PUBG replay it recorded:
/// <code>
/// { "matchId", "shard", "gameMode", "mapName", "recordUserId", "recordUserNickName",
///   "players": [ { "playerId", "name", "kills", "assists", "damageDealt", "winPlace",
///     "timeSurvived", "deathType", "DBNOs", "headshotKills", "longestKill", "heals", "boosts",
///     "revives", "walkDistance", "rideDistance", "swimDistance" } ] }
/// </code>
/// Player stats use the names of the PUBG match API; property names ignore case. A player is
/// matched like in the match data: by account id when both sides have one, else by name.
/// </summary>
public static class PubgLocalReplayData
{
    public static bool IsRecordedBy(string? json, string? playerName, string? accountId)
    {
        if (!TryParse(json, out var root)) return false;
        return IsSamePlayer(Text(root, "recordUserId"), Text(root, "recordUserNickName"), playerName, accountId);
    }

    public static bool TryReadStats(string? json, string? playerName, string? accountId, out PubgLocalReplayStats stats)
    {
        stats = null!;
        if (!TryParse(json, out var root)
            || !TryGet(root, "players", out var players)
            || players.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var player in players.EnumerateArray())
        {
            if (player.ValueKind != JsonValueKind.Object
                || !IsSamePlayer(Text(player, "playerId"), Text(player, "name"), playerName, accountId))
            {
                continue;
            }

            // Survival time is in seconds and is cut to whole minutes; any death type other than
            // "alive" is the one death a battle royale player can have.
            stats = new PubgLocalReplayStats(
                Text(root, "matchId"),
                Int(player, "kills"),
                string.Equals(Text(player, "deathType"), "alive", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
                Int(player, "assists"),
                Amount(player, "damageDealt"),
                Int(player, "winPlace"),
                (int)(Math.Max(0d, Number(player, "timeSurvived")) / 60d),
                Text(root, "gameMode"),
                Text(root, "mapName"),
                Text(root, "shard"),
                Int(player, "DBNOs"),
                Int(player, "headshotKills"),
                Amount(player, "longestKill"),
                Int(player, "heals"),
                Int(player, "boosts"),
                Int(player, "revives"),
                Amount(player, "walkDistance"),
                Amount(player, "rideDistance"),
                Amount(player, "swimDistance"));
            return true;
        }

        return false;
    }

    private static bool IsSamePlayer(string id, string name, string? playerName, string? accountId)
    {
        var expectedId = (accountId ?? string.Empty).Trim();
        if (id.Length > 0 && expectedId.Length > 0) return string.Equals(id, expectedId, StringComparison.OrdinalIgnoreCase);
        var expectedName = (playerName ?? string.Empty).Trim();
        return name.Length > 0 && string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParse(string? json, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static string Text(JsonElement element, string name) =>
        TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;

    private static double Number(JsonElement element, string name) =>
        TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : 0d;

    private static int Int(JsonElement element, string name) => (int)Math.Clamp(Math.Round(Number(element, name)), 0, int.MaxValue);

    private static double Amount(JsonElement element, string name) => Math.Max(0d, Math.Round(Number(element, name)));
}
