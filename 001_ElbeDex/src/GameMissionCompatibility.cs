namespace ElbeDex;

/// <summary>
/// Game ids stored by older settings ("lol", "val", "pubg", ...) mapped to the provider ids used
/// now, so a stored mission still matches the one a caller sends.
/// </summary>
public static class GameMissionCompatibility
{
    public static string? ProviderId(string? gameId)
        => string.IsNullOrWhiteSpace(gameId) ? gameId : MarketingGameKinds.Normalize(gameId);
}
