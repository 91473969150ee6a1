/*
 * Immutable widget state keyed by WidgetId, with an empty Title and active by default.
 */
namespace ElbeDex;

public sealed record CommunityHomeWidgetSnapshot(
    string WidgetId,
    string Title = "",
    bool IsActive = true);
