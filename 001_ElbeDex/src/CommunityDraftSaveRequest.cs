/*
 * Immutable record of draft fields to save; DraftId, Tags, IsSecret and Recipe are nullable, and
 * the last three default to null.
 */
namespace ElbeDex;

public sealed record CommunityDraftSaveRequest(
    string? DraftId,
    string BoardId,
    string Title,
    string BodyDeltaJson,
    string TagCode,
    IReadOnlyList<string>? Tags = null,
    bool? IsSecret = null,
    CommunityRecipeData? Recipe = null);
