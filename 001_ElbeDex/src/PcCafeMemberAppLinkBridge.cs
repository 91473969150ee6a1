/*
 * Defines the request and view records for linking a member app to a seat, the status and reason
 * strings, and the rules used around a link. The rules class builds a seat's QR URL from store,
 * seat and challenge, checks identifiers by length and character set, and cleans nicknames. It
 * also derives first-link eligibility from a JSON state object and a member snapshot at a given
 * UTC time.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed record CustomerMemberAppLinkBridgeRequest(
    string StoreId,
    int SeatNumber,
    string Challenge,
    string AccountRef,
    string Nickname = "");

public sealed record CustomerMemberAppLinkBridgeView(
    string StoreId,
    string StoreName,
    int SeatNumber,
    string ExpiresAtUtc,
    string Status,
    string Reason,
    string Message,
    string MatchCode = "",
    CustomerStoreMemberVerification? Proof = null);

public sealed record CustomerMemberAppLinkSeatView(
    string Challenge,
    string Status,
    string Reason,
    string ExpiresAtUtc,
    string QrPayload,
    string Nickname,
    IReadOnlyList<string> MatchChoices,
    bool HasFirstLinkReward,
    string Message);

public readonly record struct CustomerMemberAppLinkEligibility(bool HasFirstLink, bool FirstLinkRewardOpen);

public static class CustomerMemberAppLinkStatuses
{
    public const string Pending = "pending";
    public const string Claimed = "claimed";
    public const string Confirmed = "confirmed";
    public const string Finalizing = "finalizing";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string AlreadyLinked = "already-linked";
    public const string Unavailable = "unavailable";

    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending,
        Claimed,
        Confirmed,
        Finalizing,
        Completed,
        Failed,
        AlreadyLinked,
        Unavailable
    };

    public const string ReasonExpired = "expired";
    public const string ReasonCanceled = "canceled";
    public const string ReasonOtherPhone = "other-phone";
    public const string ReasonMismatch = "mismatch";
    public const string ReasonPasswordLocked = "password-locked";
    public const string ReasonLinkFailed = "link-failed";
    public const string ReasonNotSeated = "not-seated";

    public static readonly IReadOnlyList<string> Reasons = new[]
    {
        ReasonExpired,
        ReasonCanceled,
        ReasonOtherPhone,
        ReasonMismatch,
        ReasonPasswordLocked,
        ReasonLinkFailed
    };
}

public static class CustomerMemberAppLinkRules
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(180);
    public const string QrPayloadPrefix = "https://pc.example/pc-cafe/link?v=1&";
    public const int MaxNicknameLength = 30;
    public const string DefaultNickname = "앱 사용자";

    /// <summary>
    /// Plain concatenation with no escaping; the seat is formatted with the invariant culture so it
    /// is written as ASCII digits. Example: store "s-1", seat 12, challenge "abc" gives the prefix
    /// followed by "store=s-1&amp;seat=12&amp;challenge=abc".
    /// </summary>
    public static string QrPayload(string storeId, int seatNumber, string challenge) =>
        QrPayloadPrefix +
        "store=" + storeId +
        "&seat=" + seatNumber.ToString(CultureInfo.InvariantCulture) +
        "&challenge=" + challenge;

    /// <summary>
    /// Null fails the pattern; otherwise 1 to 64 characters of ASCII letters, digits, '-' or '_'.
    /// </summary>
    public static bool IsValidStoreId(string? storeId) =>
        storeId is { Length: > 0 and <= 64 } &&
        storeId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static bool IsValidSeatNumber(int seatNumber) => seatNumber is >= 1 and <= 9999;

    /// <summary>
    /// Uses the same alphabet as store ids but requires 22 to 512 characters.
    /// </summary>
    public static bool IsValidChallenge(string? challenge) =>
        challenge is { Length: >= 22 and <= 512 } &&
        challenge.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Exactly 64 lowercase hex characters, so an uppercase 'A' is rejected.
    /// </summary>
    public static bool IsValidAccountRef(string? accountRef) =>
        accountRef is { Length: 64 } && accountRef.All(c =>
            char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// Two ASCII digits with no leading zero, so only 10 through 99 pass.
    /// </summary>
    public static bool IsMatchCode(string? code) =>
        code is { Length: 2 } && code.All(char.IsAsciiDigit) && code[0] != '0';

    /// <summary>
    /// Drops control characters, format characters and unpaired surrogates, then trims, caps the
    /// length and falls back to the default nickname when nothing is left.
    /// </summary>
    public static string NormalizeNickname(string? nickname)
    {
        var builder = new StringBuilder();
        var value = nickname ?? "";
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A valid surrogate pair is kept or dropped as one unit, and the index skips its low
            // half.
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                // This overload reads the whole code point at i, so the category comes from the
                // pair and not from the high surrogate alone.
                if (CharUnicodeInfo.GetUnicodeCategory(value, i) != UnicodeCategory.Format)
                    builder.Append(c).Append(value[i + 1]);
                i++;
                continue;
            }
            if (char.IsSurrogate(c) || char.IsControl(c) ||
                char.GetUnicodeCategory(c) == UnicodeCategory.Format)
                continue;
            builder.Append(c);
        }
        var cleaned = builder.ToString().Trim();
        // The length counts UTF-16 units; 40 'a' characters become 30, and the end is trimmed
        // again in case the cut lands after a space.
        if (cleaned.Length > MaxNicknameLength)
            cleaned = cleaned[..MaxNicknameLength].TrimEnd();
        return cleaned.Length == 0 ? DefaultNickname : cleaned;
    }

    public static CustomerMemberAppLinkEligibility Eligibility(
        JsonObject state,
        MemberProfileSnapshot member,
        DateTime nowUtc)
    {
        // Entries flagged memberDeleted are ignored, and member ids match without regard to case.
        var hasFirst = RewardMarketingRules.Array(state, "trustedLinks").Any(link =>
            !RewardMarketingRules.Flag(link, "memberDeleted", false) &&
            string.Equals(RewardMarketingRules.Text(link, "memberId", ""), member.MemberId, StringComparison.OrdinalIgnoreCase));
        // Open when any campaign whose trigger type is "app_install" is open at nowUtc.
        var open = RewardMarketingRules.Array(state, "campaigns").Any(campaign =>
            campaign is not null &&
            RewardMarketingRules.Text(campaign["trigger"], "type", "") == "app_install" &&
            RewardMarketingRules.IsCampaignOpen(campaign, nowUtc));
        // A missing certOnly flag counts as true, so an open reward is withheld from members who
        // fail the verification check unless the state sets certOnly to false.
        if (open && RewardMarketingRules.Flag(state["safety"], "certOnly", true) &&
            !ElbeDexStore.IsRewardMarketingVerified(member))
            open = false;
        return new CustomerMemberAppLinkEligibility(hasFirst, open);
    }
}
