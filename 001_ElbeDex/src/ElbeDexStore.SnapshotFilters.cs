namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>Captured member id of a member-summary lookup (see ContainsMember).</summary>
    private struct MemberSummarySnapshotFilter
    {
        public string memberId;
    }
}
