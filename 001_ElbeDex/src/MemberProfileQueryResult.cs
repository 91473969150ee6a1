/*
 * Pairs a member snapshot list with a total count, page number and size, a grade-to-count map, and
 * two flags defaulting to false.
 */
namespace ElbeDex;

public sealed record MemberProfileQueryResult(
    List<MemberProfileSnapshot> Members,
    int TotalCount,
    int PageNumber,
    int PageSize,
    Dictionary<string, int> GradeCounts,
    bool CurrentRemainingTimeIncluded = false,
    bool ExactMemberNameLookupSupported = false);
