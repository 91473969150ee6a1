/*
 * Declares a board tag record with code, label and an active flag that defaults to true.
 */
namespace ElbeDex;

public sealed record CommunityBoardTag(
    string Code,
    string Label,
    bool IsActive = true);
