/*
 * Proof exchange records: a request pairs verified member ids with credential revisions, and the
 * result returns member names, revisions and optional contact.
 */
namespace ElbeDex;

public sealed record CustomerPushProof(string VerifiedMemberId, string CredentialRevision);

public sealed record CustomerPushProofRequest(IReadOnlyList<CustomerPushProof> Members);

public sealed record CustomerPushProofResult(IReadOnlyList<CustomerPushProofMember> Members);

public sealed record CustomerPushProofMember(string MemberId, string MemberName, string CredentialRevision, string Contact = "");
