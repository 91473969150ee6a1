/*
 * Immutable records carry a member's marketing-consent revocation request and a history snapshot
 * made of per-consent records, each with consent and member identifiers.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record MarketingPrivacyConsentRevokeRequest(
    string MemberId,
    string RevokedAtUtc = "");

/// <summary>
/// Records defaults to null rather than an empty list, so callers must null-check it.
/// </summary>
public sealed record MarketingPrivacyConsentHistorySnapshot(
    IReadOnlyList<MarketingPrivacyConsentRecordSnapshot>? Records = null);

/// <summary>
/// Status defaults to "granted" when not supplied.
/// </summary>
public sealed record MarketingPrivacyConsentRecordSnapshot(
    string ConsentId,
    string MemberId,
    string MemberName,
    string PcNumber,
    string ConsentTitle,
    string ConsentContentHash,
    string ConsentedAtUtc,
    string RevokedAtUtc = "",
    string Status = "granted");
