/*
 * Immutable records for centrally uploaded patch packages, their deployments and their releases;
 * deployments and releases each pair a server manifest with package manifests and may carry the
 * package change snapshots they include.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Timestamps are plain strings, and PublishedReleaseId is an empty string unless set.
/// </summary>
public sealed record CentralPatchPackageChangeSnapshot(
    string UploadId,
    string AppId,
    string Version,
    string PackageFileName,
    string Sha256,
    string ChangeSummary,
    IReadOnlyList<string> Changes,
    string SourceRevision,
    string UploadedAtUtc,
    string PublishedReleaseId = "");

/// <summary>
/// Changes defaults to null rather than an empty list, so readers must handle null.
/// </summary>
public sealed record CentralPatchDeploymentSnapshot(
    string DeploymentId,
    string Mode,
    string CreatedAtUtc,
    AppUpdateManifestSnapshot ServerManifest,
    IReadOnlyList<AppUpdateManifestSnapshot> Packages,
    string Summary = "",
    IReadOnlyList<CentralPatchPackageChangeSnapshot>? Changes = null);

/// <summary>
/// Changes may be null here too.
/// </summary>
public sealed record CentralPatchReleaseSnapshot(
    string ReleaseId,
    string Mode,
    bool IsReleased,
    string ReleasedAtUtc,
    AppUpdateManifestSnapshot ServerManifest,
    IReadOnlyList<AppUpdateManifestSnapshot> Packages,
    string Summary = "",
    IReadOnlyList<CentralPatchPackageChangeSnapshot>? Changes = null);
