/*
 * Wraps the clip list so the whole catalog is serialized as one JSON object.
 */
namespace ElbeDex;

public sealed record CctvClipCatalogSnapshot(
    IReadOnlyList<CctvClipSnapshot> Clips);
