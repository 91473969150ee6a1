/*
 * Decides marketing eligibility by member id: blank ids and ids beginning with GUEST- (after
 * trimming, in any letter case) are excluded.
 */
namespace ElbeDex;

public static class MarketingParticipationPolicy
{
    public static bool IsGuestMemberId(string? memberId)
    {
        return (memberId ?? string.Empty).Trim().StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsEligibleMemberId(string? memberId)
    {
        return !string.IsNullOrWhiteSpace(memberId)
               && !IsGuestMemberId(memberId);
    }
}
