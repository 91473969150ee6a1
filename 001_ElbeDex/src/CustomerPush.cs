/*
 * Immutable records for customer push: a member snapshot with provider status, a send request
 * targeting member ids, and its outcome counts.
 */
namespace ElbeDex;

public sealed record CustomerPushMembers(string ObservedAtUtc, IReadOnlyList<CustomerPushMember> Members, CustomerPushProviderStatus ProviderStatus, string StoreName = "");

public sealed record CustomerPushSendRequest(string RequestId, IReadOnlyList<string> MemberIds, string Title, string Body, string Kind = "");

/// <summary>
/// Omitted trailing fields default to zero, empty or false.
/// </summary>
public sealed record CustomerPushSendResult(string RequestId, int Accepted, int Unavailable, int Failed, int Uncertain = 0, string Reason = "", bool AppLinked = false, bool PhoneRoutingResolved = false, string ReservationUrl = "");
