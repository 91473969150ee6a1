/*
 * Holds an immutable snapshot of one uploaded patch package, with its file identity, SHA-256 hash
 * and publishing details.
 */
namespace ElbeDex;

/// <summary>
/// Trailing parameters are optional and default to unpublished, empty strings and null Changes.
/// </summary>
public sealed record CentralPatchPackageSnapshot(
    string AppId,
    string DisplayName,
    string Version,
    string BuildStampUtc,
    string PackageFileName,
    long PackageSizeBytes,
    string Sha256,
    string EntryFileName,
    string UploadedAtUtc,
    bool IsPublished = false,
    string ChangeSummary = "",
    IReadOnlyList<string>? Changes = null,
    string SourceRevision = "",
    string Signature = "",
    string MirrorUrl = "");
