namespace ElbeDex;

/// <summary>
/// 중앙 메뉴 항목 1건 스냅샷.
/// </summary>
public sealed record CentralMenuItemSnapshot(
    string MenuId,
    string Label,
    string Href,
    int SortOrder = 0,
    bool IsActive = true,
    bool Highlight = false,
    bool OpenInNewTab = false,
    string Badge = "",
    string Group = "",
    string ParentMenuId = "");

/// <summary>
/// 중앙 메뉴 단건 upsert 요청.
/// </summary>
public sealed record CentralMenuUpsertRequest(
    string MenuId,
    string Label,
    string Href,
    int? SortOrder = null,
    bool IsActive = true,
    bool Highlight = false,
    bool OpenInNewTab = false,
    string Badge = "",
    string Group = "",
    string? ParentMenuId = null);

/// <summary>
/// 메뉴 순서 일괄 수정 요청.
/// </summary>
public sealed record CommunityAdminMenuReorderRequest(
    string? ParentMenuId,
    IReadOnlyList<string> MenuIds);
