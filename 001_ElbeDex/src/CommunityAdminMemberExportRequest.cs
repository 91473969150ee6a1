/*
 * Immutable record of three optional string filters, each null when omitted.
 */
namespace ElbeDex;

public sealed record CommunityAdminMemberExportRequest(
    string? Q = null,
    string? Grade = null,
    string? Status = null);
