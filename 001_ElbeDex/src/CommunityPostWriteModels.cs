using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

/// <summary>결재 상태 전이 요청.</summary>
/// <param name="State">변경할 결재 상태.</param>
public sealed record CommunityWorkflowRequest(string State);

/// <summary>게시글 목록 1페이지 결과.</summary>
/// <param name="Items">현재 페이지 항목.</param>
/// <param name="TotalCount">조건에 맞는 전체 건수.</param>
/// <param name="Page">요청 페이지.</param>
/// <param name="PageSize">요청 페이지 크기.</param>
public sealed record CommunityPostPage(IReadOnlyList<CommunityPostSnapshot> Items, long TotalCount, int Page, int PageSize);

/// <summary>게시글 작성·수정 요청 본문.</summary>
/// <param name="BoardId">게시판 ID.</param>
/// <param name="Title">제목.</param>
/// <param name="BodyDeltaJson">Quill Delta JSON 원문.</param>
/// <param name="IsNotice">공지 여부.</param>
/// <param name="Attachments">첨부 목록.</param>
/// <param name="TagCode">태그 코드. 빈 문자열이면 미지정.</param>
/// <param name="ThumbnailUrl">게시글 대표이미지 URL. 빈 문자열이면 미지정.</param>
/// <param name="CategoryCode">글 분류 코드. 빈 문자열이면 미분류.</param>
/// <param name="Tags">게시글 태그 목록.</param>
/// <param name="FormAnswers">게시판 양식 답변. 키는 섹션 코드, 값은 답변 목록.</param>
/// <param name="BaseRevision">편집 요청일 때 편집 기준 revision.</param>
/// <param name="EditNote">편집 사유(선택).</param>
/// <param name="IsSecret">비밀글 여부. null이면 변경 없음.</param>
/// <param name="Recipe">레시피 섹션. null이면 미작성.</param>
public sealed record CommunityPostWriteRequest(
    string BoardId,
    string Title,
    string BodyDeltaJson,
    bool IsNotice = false,
    IReadOnlyList<CommunityAttachmentSnapshot>? Attachments = null,
    string TagCode = "",
    string ThumbnailUrl = "",
    string CategoryCode = "",
    IReadOnlyList<string>? Tags = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? FormAnswers = null,
    int? BaseRevision = null,
    string? EditNote = null,
    bool? IsSecret = null,
    CommunityRecipeData? Recipe = null);

/// <summary>푸터 링크 1건 스냅샷.</summary>
/// <param name="LinkId">링크 ID.</param>
/// <param name="Kind">분류 코드.</param>
/// <param name="Label">표시 텍스트.</param>
/// <param name="Href">URL, mailto:, tel: 등.</param>
/// <param name="Note">부가 설명(빈 문자열이면 미표시).</param>
/// <param name="SortOrder">정렬 순서.</param>
/// <param name="IsActive">노출 여부.</param>
/// <param name="OpenInNewTab">true이면 새 창, false이면 같은 창.</param>
/// <param name="ImageUrl">이미지 URL. 빈 문자열 허용.</param>
public sealed record CentralFooterLinkSnapshot(
    string LinkId,
    string Kind,
    string Label,
    string Href,
    string Note = "",
    int SortOrder = 0,
    bool IsActive = true,
    bool OpenInNewTab = false,
    string ImageUrl = "");
