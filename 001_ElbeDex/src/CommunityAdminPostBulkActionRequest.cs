using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>커뮤니티 관리자 게시물 일괄 처리 요청.</summary>
    public sealed record CommunityAdminPostBulkActionRequest(
        IReadOnlyList<long> PostIds,
        string Action,
        string? TargetBoardId = null,
        string? Reason = null,
        bool NotifyAuthor = true);
}
