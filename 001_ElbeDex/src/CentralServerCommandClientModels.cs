/*
 * Immutable records that carry central patch server data: dashboard contents, build version
 * details, upload token settings, deployment requests and patch check results.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// PendingChanges is optional and stays null when omitted, so readers must handle null as well as
/// an empty list.
/// </summary>
public sealed record CentralPatchDashboardSnapshot(
    IReadOnlyList<CentralPatchPackageSnapshot> Packages,
    CentralPatchDeploymentSnapshot Deployment,
    IReadOnlyList<CentralPatchReleaseSnapshot> Releases,
    int ActiveDownloads,
    int MaxConcurrentDownloads,
    IReadOnlyList<CentralPatchPackageChangeSnapshot>? PendingChanges = null);

public sealed record CentralPatchBuildVersionSnapshot(
    string Scope,
    IReadOnlyList<string> AppIds,
    string LatestVersion,
    string LatestBuildStampUtc,
    string NextVersion,
    string GeneratedAtUtc);

public sealed record CentralPatchUploadTokenSnapshot(
    string HeaderName,
    string Token,
    string CentralEndpoint,
    string UploadPath,
    string BuildVersionPath);

/// <summary>
/// Version defaults to an empty string when only Mode is given.
/// </summary>
public sealed record CentralPatchDeploymentRequest(
    string Mode,
    string Version = "");

/// <summary>
/// Manifest is nullable, so readers should check it before use.
/// </summary>
public sealed record CentralServerPatchCheckResult(
    bool UpdateAvailable,
    string Mode,
    AppUpdateManifestSnapshot? Manifest,
    int ActiveDownloads,
    int MaxConcurrentDownloads,
    string Message);
