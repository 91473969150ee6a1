using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>커뮤니티 게시판 구독 요청.</summary>
    public sealed record CommunityBoardSubscriptionRequest(bool Subscribed, IReadOnlyList<string>? Keywords = null);
}
