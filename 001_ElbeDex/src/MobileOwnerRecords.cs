/*
 * Records for member lookup: a paged search request that defaults to empty text, page 1 and 20
 * rows, plus one summary row per member.
 */
namespace ElbeDex;

public sealed record MobileOwnerMemberSearch(string SearchText = "", int Page = 1, int PageSize = 20);

public sealed record MobileOwnerMemberSummary(

    string MemberId,

    string MemberName,

    string Contact,

    string Gender,

    string AgeCategory,

    string MembershipGrade,

    string RemainingTime,

    int MileageBalance,

    string RegisteredDate,

    string LastVisitDate,

    bool IsLoginBlocked,

    bool RequiresPasswordChange);
