namespace ElbeDex;

/// <summary>Which PUBG game data the store keeps and the missions count.</summary>
public static class PubgSubmissionRules
{
    /// <summary>
    /// True when the local game data comes from a replay recorded by this snapshot's player and
    /// holds that player's stats; once the data is summarized, the summary's verdict stands. The
    /// match id is checked separately by callers.
    /// </summary>
    public static bool IsConfirmedLocalReplayGameData(PubgGameDataSnapshot snapshot) =>
        snapshot.CurrentDetailSummary is { } summary ? summary.IsConfirmedLocalReplay :
        PubgLocalReplayData.IsRecordedBy(snapshot.LocalGameDataJson, snapshot.PlayerName, snapshot.AccountId)
        && PubgLocalReplayData.TryReadStats(snapshot.LocalGameDataJson, snapshot.PlayerName, snapshot.AccountId, out _);
}
