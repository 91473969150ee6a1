/*
 * Defines the JSON shape of a product notice post, plus helpers that turn free-form theme and
 * display-mode strings into known constants. Every helper normalizes first, so casing, surrounding
 * whitespace or null input only ever lands on a listed constant, and unknown input falls back to
 * default or normal. Font scale and bold text are derived from the normalized mode of a settings
 * snapshot.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Optional members default to no schedule, the 00:00–23:59 window and display mode "all", so JSON
/// lacking them still deserializes with these values.
/// </summary>
public sealed record ProductNoticePostSnapshot(
    [property: JsonPropertyName("notice_id")] string NoticeId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("published_date")] string PublishedDate,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("is_visible")] bool IsVisible,
    [property: JsonPropertyName("use_schedule")] bool UseSchedule = false,
    [property: JsonPropertyName("schedule_days")] IReadOnlyList<string>? ScheduleDays = null,
    [property: JsonPropertyName("schedule_start_time")] string ScheduleStartTime = "00:00",
    [property: JsonPropertyName("schedule_end_time")] string ScheduleEndTime = "23:59",
    [property: JsonPropertyName("display_time_mode")] string DisplayTimeMode = "all");

public static class ProductDisplayThemes
{
    public const string Default = "default";
    public const string Dark = "dark";

    public static string Normalize(string? theme)
    {
        // Only "dark" after trimming and lowercasing selects Dark; for example " DARK " gives
        // dark, while null, empty or "light" give default.
        return (theme ?? string.Empty).Trim().ToLowerInvariant() == Dark ? Dark : Default;
    }
}

public static class ProductDisplayModes
{
    public const string Normal = "normal";
    public const string Senior = "senior";
    public const string Custom = "custom";

    public static string Normalize(string? mode)
    {
        return (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Senior => Senior,
            Custom => Custom,
            _ => Normal,
        };
    }

    /// <summary>
    /// Labels follow the normalized mode, so unrecognized input shows the normal label.
    /// </summary>
    public static string ToDisplayName(string? mode)
    {
        return Normalize(mode) switch
        {
            Senior => "노안",
            Custom => "커스텀",
            _ => "일반",
        };
    }

    /// <summary>
    /// Senior mode is fixed at 1.45, and custom passes the stored scale through
    /// ProductDisplayDefaults.NormalizeCustomFontScale.
    /// </summary>
    public static double ResolveFontScale(ProductDisplaySettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return 1d;
        }

        return Normalize(settings.DisplayMode) switch
        {
            Senior => 1.45d,
            Custom => ProductDisplayDefaults.NormalizeCustomFontScale(settings.CustomFontScale),
            _ => 1d,
        };
    }

    public static bool ResolveUseBoldText(ProductDisplaySettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return false;
        }

        // Only senior forces bold, and custom uses the stored flag.
        return Normalize(settings.DisplayMode) switch
        {
            Senior => true,
            Custom => settings.CustomBoldText,
            _ => false,
        };
    }
}
