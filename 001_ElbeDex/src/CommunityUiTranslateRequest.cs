/*
 * Immutable record pairing a language string with a read-only list of texts.
 */
namespace ElbeDex;

public sealed record CommunityUiTranslateRequest(string Language, IReadOnlyList<string> Texts);
