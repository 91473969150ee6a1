namespace ElbeDex;

public static partial class TeamRoomCallDeadline
{
    /// <summary>
    /// A call is pending while the entry stays in the called status (case and spaces ignored);
    /// waiting, entered and canceled entries have no call to wait on.
    /// </summary>
    public static bool IsPending(TeamRoomQueueEntrySnapshot entry) =>
        TeamRoomQueueStatuses.Normalize(entry.Status) == TeamRoomQueueStatuses.Called;
}
