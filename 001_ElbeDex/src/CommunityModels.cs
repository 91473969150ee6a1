/*
 * Immutable positional records that carry community reports and their resolution, file
 * attachments, votes and comments; they hold data only and do no validation, so any checks on
 * these values happen wherever they are used.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record CommunityReportRequest(string TargetKind, string TargetId, string Reason, string Detail);
public sealed record CommunityReportResolveRequest(string Status, string Note, bool RemoveContent);

public sealed record CommunityAttachmentSnapshot(
    string FileName,
    string DisplayName,
    string Url,
    string ContentType,
    long SizeBytes,
    bool IsImage,
    string Sha256,
    string UploadedBy,
    string UploadedAtUtc);

public sealed record CommunityVoteRequest(int Value);
/// <summary>
/// If the constructor omits them, EditedAtUtc is an empty string and Revision is 0.
/// </summary>
public sealed record CommunityCommentSnapshot(string CommentId, string PostId, string AuthorMemberId, string AuthorName, string Body, string CreatedAtUtc, string EditedAtUtc = "", int Revision = 0);
public sealed record CommunityCommentWriteRequest(string Body);
/// <summary>
/// BaseRevision is nullable, so an edit request can leave it unset.
/// </summary>
public sealed record CommunityCommentEditRequest(string Body, int? BaseRevision);
