/*
 * Carries admin requests as immutable records: member updates with every field optional and null
 * by default, signed point adjustments, banned words, and banner ordering per slot.
 */
namespace ElbeDex;

public sealed record CommunityAdminMemberUpdateRequest(
    string? Grade = null,
    bool? IsActive = null,
    bool? CanManageSite = null,
    string? Reason = null);

public sealed record CommunityAdminPointAdjustRequest(
    string MemberId,
    int Delta,
    string Note);

public sealed record CommunityAdminBannedWordRequest(
    string Word,
    string Note,
    string? Action = null);

public sealed record CommunityAdminBannerReorderRequest(
    string Slot,
    IReadOnlyList<string> BannerIds);
