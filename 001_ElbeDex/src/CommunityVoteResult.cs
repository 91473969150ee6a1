namespace ElbeDex
{
    /// <summary>커뮤니티 게시물 추천 결과.</summary>
    public sealed record CommunityVoteResult(int LikeCount, int DislikeCount, int MyVote);
}
