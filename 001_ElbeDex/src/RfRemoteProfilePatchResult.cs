/*
 * Bundles a profile snapshot with conflicting field names and missing button identifiers.
 */
namespace ElbeDex;

public sealed record RfRemoteProfilePatchResult(
    RfRemoteProfileSnapshot Profile,
    IReadOnlyList<string> ConflictFields,
    IReadOnlyList<string> MissingButtonIds);
