/*
 * Immutable record with value equality that carries a single IsActive flag.
 */
namespace ElbeDex;

public sealed record CommunityAdminBannerActiveRequest(
    bool IsActive);
