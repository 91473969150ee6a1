namespace ElbeDex
{
    /// <summary>회원이 출석한 날의 포인트 적립 내역.</summary>
    public sealed record CommunityAttendanceDay(string Date, int AwardedPoint);
}
