namespace ElbeDex
{
    /// <summary>출석체크 결과: 포인트 지급 여부, 연속 출석일, 지급 포인트, 잔액.</summary>
    public sealed record CommunityAttendanceResult(bool Awarded, int StreakDays, int AwardedPoint, int Balance);
}
