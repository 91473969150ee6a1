/*
 * Immutable draft record with its update time held as a string; Tags, IsSecret and RecipeJson are
 * optional, with defaults.
 */
namespace ElbeDex;

public sealed record CommunityDraftSnapshot(
    string DraftId,
    string BoardId,
    string Title,
    string BodyDeltaJson,
    string Summary,
    string TagCode,
    string UpdatedAtUtc,
    IReadOnlyList<string>? Tags = null,
    bool IsSecret = false,
    string RecipeJson = "");
