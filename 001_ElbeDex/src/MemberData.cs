using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Defaults let an empty request body bind to a valid record.
/// </summary>
public sealed record MemberDeletionRequest(string Reason = "");

public sealed record MemberRenameRequest(string NewMemberId = "");

/// <summary>
/// ExcludedMemberIds and IncludeOnlyMemberIds default to null rather than empty lists, so a caller
/// can tell "not given" from "empty".
/// </summary>
public sealed record MemberProfileQueryRequest(
    string SearchText = "",
    int PageNumber = 1,
    int PageSize = 20,
    bool ActiveOnly = true,
    bool IncludeGradeCounts = false,
    List<string>? ExcludedMemberIds = null,
    bool ExactMemberIdOnly = false,
    bool IncludeLastVisitDates = false,
    string SortMember = "",
    bool SortDescending = false,
    bool BypassCache = false,
    bool LoginBlockedOnly = false,
    string QuickFilter = "",
    List<string>? IncludeOnlyMemberIds = null,
    bool IdentitySearchOnly = false,
    bool ExactMemberNameOnly = false);

/// <summary>회원 목록 빠른 조건칩(필터 칩)의 식별자.</summary>
public static class MemberQuickFilters {
    /// <summary>선택된 조건이 없는 상태입니다.</summary>
    public const string None = "";

    /// <summary>잔여 시간이 있는 회원</summary>
    public const string HasRemainingTime = "rest";

    /// <summary>청소년 등급 회원</summary>
    public const string Youth = "teen";

    /// <summary>일반(성인) 등급 회원</summary>
    public const string Adult = "adult";

    /// <summary>차량번호가 등록된 회원</summary>
    public const string HasVehicle = "car";

    /// <summary>조정된 등급이 기본 규칙 등급과 다른 회원</summary>
    public const string NonDefaultGrade = "vip";

    /// <summary>현재 좌석에서 이용 중인 회원</summary>
    public const string ActiveSeat = "using";

    /// <summary>최근 방문 회원 판정에 쓰는 날 수(정본)</summary>
    public const int RecentVisitDays = 30;

    /// <summary>장기 미방문 회원 판정에 쓰는 날 수(정본)</summary>
    public const int DormantYearDays = 365;

    /// <summary>최근 방문 회원</summary>
    public const string RecentVisit = "recent";

    /// <summary>장기 미방문 회원</summary>
    public const string DormantYear = "dormant";

    /// <summary>
    /// 화면·요청이 보낸 조건 식별자를 정본 값으로 바르게 합니다.
    /// 알 수 없는 값은 칩 선택을 전혀 하지 않은 상태(<see cref="None"/>)로 취급합니다.
    /// </summary>
    public static string Normalize(string? value) {
        // Trimming and lower-casing let "  TEEN " match Youth; any unlisted id, including one with
        // different wording, becomes None and so applies no filter.
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // A new chip constant must be added to this pattern, or requests using it are silently
        // treated as None.
        return normalized is HasRemainingTime or Youth or Adult or ActiveSeat or HasVehicle
            or NonDefaultGrade or RecentVisit or DormantYear
                ? normalized
                : None;
    }
}
