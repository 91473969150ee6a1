/*
 * Immutable records carrying a login device's token hash and times, a member's signup consent
 * details, and avatar image file names.
 */
namespace ElbeDex;

/// <summary>
/// Times are plain strings, so nothing here parses or checks their format.
/// </summary>
public sealed record CentralOwnerLoginDeviceSnapshot(
    string Id,
    string TokenHash,
    string DeviceName,
    string Platform,
    string IssuedAtUtc,
    string LastSeenAtUtc
);

public sealed record CentralMemberSignupConsentSnapshot(
    int TermsVersion,
    string TermsBodySha256,
    string TermsAcceptedAtUtc,
    string PersonalInfoAcceptedAtUtc
);

public sealed record CentralMemberAvatarSnapshot(
    string ImageFileName,
    string ThumbnailFileName,
    string UpdatedAtUtc
);
