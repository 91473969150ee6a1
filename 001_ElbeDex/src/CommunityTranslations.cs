/*
 * Declares immutable records for a per-language translation of a community post and for
 * translation settings, in a stored form with defaults and a request form.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ElbeDex {
    /// <summary>
    /// SourceHash and TitleHash default to empty strings when a caller omits them.
    /// </summary>
    public sealed record CommunityPostTranslation(
        string Language,
        string Title,
        string BodyDeltaJson,
        string BodyText,
        string TranslatedAtUtc,
        string SourceHash = "",
        string TitleHash = ""
    );

    /// <summary>
    /// Every member is nullable and defaults to null, so a request can leave any setting
    /// unspecified.
    /// </summary>
    public sealed record CommunityTranslationSettingsRequest(
        bool? Paused = null,
        string? PausedReason = null,
        IReadOnlyList<string>? Languages = null,
        IReadOnlyList<string>? ExcludedBoardIds = null,
        int? Concurrency = null,
        int? MaxAttempts = null,
        int? AuthorHourlyBudget = null,
        int? DailyCallLimit = null,
        IReadOnlyList<string>? ProtectedTerms = null
    );

    /// <summary>
    /// The list members default to null rather than to empty lists.
    /// </summary>
    public sealed record CommunityTranslationSettings(
        bool Paused = false,
        string PausedReason = "",
        IReadOnlyList<string>? Languages = null,
        IReadOnlyList<string>? ExcludedBoardIds = null,
        int Concurrency = 0,
        int MaxAttempts = 6,
        int AuthorHourlyBudget = 40,
        int DailyCallLimit = 2000,
        IReadOnlyList<string>? ProtectedTerms = null,
        string UpdatedAtUtc = "",
        string UpdatedBy = ""
    );

}
