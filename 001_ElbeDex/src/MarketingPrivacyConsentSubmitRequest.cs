/*
 * Carries one member's consent submission; title, content and timestamp default to empty strings.
 */
using Npgsql;

namespace ElbeDex;

public sealed record MarketingPrivacyConsentSubmitRequest(
    string MemberId,
    string MemberName,
    string PcNumber,
    string ConsentTitle = "",
    string ConsentContent = "",
    string ConsentedAtUtc = ""
);
