/*
 * Immutable records describe recommended paid games, the companies offering them and a catalog
 * that groups both, plus request shapes for updating a company and uploading its icon.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Optional members have defaults so callers can omit them: timestamps are empty strings, both
/// limits start at 1 and caption partial matching is off.
/// </summary>
public sealed record CentralPaidGameRecommendationSnapshot(
    string RecommendationId,
    string CompanyId,
    string CompanyName,
    string GameName,
    string ProcessName,
    string CaptionName,
    bool IsEnabled,
    string Note,
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "",
    string ThumbnailImageFileName = "",
    string ThumbnailContentType = "",
    string ThumbnailUpdatedAtUtc = "",
    int ProcessNameLimit = 1,
    bool CaptionPartialMatchEnabled = false,
    int MaxConcurrentInstances = 1,
    string IconUrl = "");

/// <summary>
/// Companies and games are held in separate lists.
/// </summary>
public sealed record CentralPaidGameRecommendationCatalogSnapshot(
    IReadOnlyList<CentralPaidGameCompanySnapshot> Companies,
    IReadOnlyList<CentralPaidGameRecommendationSnapshot> Games,
    string SelectedCompanyId = "",
    string UpdatedAtUtc = "");

public sealed record CentralPaidGameCompanyUpdateRequest(
    string CompanyName,
    bool IsEnabled = true,
    int SortOrder = 0,
    string Note = "");

/// <summary>
/// The image is sent as Base64 text.
/// </summary>
public sealed record CentralPaidGameCompanyIconUploadRequest(
    string FileName,
    string ContentType,
    string ImageBase64);
