using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>출석체크 상태: 오늘 출석 여부, 연속 출석일, 이달 출석일수, 포인트 잔액과 출석 내역.</summary>
    public sealed record CommunityAttendanceStatus(
        bool CheckedToday,
        int StreakDays,
        int MonthCount,
        int Balance,
        int TodayTotal,
        string Today,
        int DailyPoint,
        IReadOnlyList<CommunityAttendanceDay> Days);
}
