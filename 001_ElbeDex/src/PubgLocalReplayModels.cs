namespace ElbeDex;

/// <summary>
/// One player's stats read from a PUBG local replay, with the match it belongs to.
/// </summary>
public sealed record PubgLocalReplayStats(
    string PubgMatchId,
    int Kills,
    int Deaths,
    int Assists,
    double DamageDealt,
    int WinPlace,
    int PlayMinutes,
    string GameMode,
    string MapName,
    string Shard,
    int Dbnos,
    int HeadshotKills,
    double LongestKill,
    int Heals,
    int Boosts,
    int Revives,
    double WalkDistance,
    double RideDistance,
    double SwimDistance);
