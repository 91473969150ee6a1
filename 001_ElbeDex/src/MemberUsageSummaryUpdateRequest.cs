namespace ElbeDex;

/// <summary>
/// Carries usage totals and grade values as optional text fields.
/// </summary>
public sealed record MemberUsageSummaryUpdateRequest(
    string? TotalUsageTime,
    string? TotalSpentAmount,
    string? TotalVisitCount,
    string? ExpectedMembershipGrade,
    string? MembershipGrade);
