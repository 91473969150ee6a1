/*
 * Records the stored state of one email verification session and the only verification purpose the
 * code accepts. Times stay as strings, and the code hash and salt as Base64 text.
 */
using System;

namespace ElbeDex;

public sealed record CentralEmailVerificationSessionSnapshot(
    string VerificationId,
    string Purpose,
    string Email,
    string CodeHashBase64,
    string CodeSaltBase64,
    string ClientTokenHash,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    int AttemptCount = 0,
    int SendCount = 0,
    string LastSentAtUtc = "",
    string VerifiedAtUtc = "",
    string ClaimedMemberId = ""
);

public static class CentralEmailVerificationPurposes
{
    public const string PublicMemberSignup = "public-member-email-signup";

    public static bool IsSupported(string purpose)
    {
        // Case is ignored, so "Public-Member-Email-Signup" passes, while a null purpose returns
        // false.
        return string.Equals(purpose, PublicMemberSignup, StringComparison.OrdinalIgnoreCase);
    }
}
