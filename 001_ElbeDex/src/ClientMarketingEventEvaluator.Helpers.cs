using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    private sealed partial record ClientMarketingMatchMetrics
    {
        /// <summary>The member the record belongs to: the venue user name of the session.</summary>
        [JsonIgnore]
        public string MemberId => UserName ?? string.Empty;

        /// <summary>A game counts for the period in which it started.</summary>
        [JsonIgnore]
        public DateTime PlayedAt => StartedAtUtc;

        /// <summary>Until when a member's consent is still being processed; MinValue when not.</summary>
        public DateTime ConsentProcessingUntil { get; init; } = DateTime.MinValue;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
    }

    private static string GetString(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => string.Empty
        };
    }

    private static double GetDouble(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value))
        {
            return 0d;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var number) => number,
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            _ => 0d
        };
    }

    private static long GetLong(JsonElement element, string name)
    {
        if (TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var whole))
        {
            return whole;
        }

        // Fractional or text values are truncated toward zero and kept in range.
        var number = GetDouble(element, name);
        return double.IsFinite(number) ? (long)Math.Clamp(Math.Truncate(number), long.MinValue, long.MaxValue) : 0L;
    }

    private static int GetInt(JsonElement element, string name)
        => (int)Math.Clamp(GetLong(element, name), int.MinValue, int.MaxValue);

    private static bool GetBool(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value))
        {
            return false;
        }

        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed);
    }

    /// <summary>
    /// Two blank values never match, so a record without an id cannot be taken for another.
    /// </summary>
    private static bool EqualsIgnoreCase(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsSameUser(string? left, string? right)
        => EqualsIgnoreCase(
            InputSecurity.NormalizeMemberIdentifier(left, 100, ""),
            InputSecurity.NormalizeMemberIdentifier(right, 100, ""));

    /// <summary>An unreadable time is DateTime.MinValue, which callers treat as unknown.</summary>
    private static DateTime ParseUtc(string? value)
        => DateTimeOffset.TryParse(value ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.UtcDateTime
            : DateTime.MinValue;

    private static DateTime? ParseLocalDate(string? value)
        => DateTime.TryParse((value ?? string.Empty).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date
            : null;

    private static bool IsLeagueOfLegendsGame(string? gameKind)
        => MarketingGameKinds.Normalize(gameKind) == MarketingGameKinds.LeagueOfLegends;

    private static bool IsValorantGame(string? gameKind)
        => MarketingGameKinds.Normalize(gameKind) == MarketingGameKinds.Valorant;

    private static bool IsPubgGame(string? gameKind)
        => MarketingGameKinds.Normalize(gameKind) == MarketingGameKinds.PubgBattlegrounds;

    /// <summary>
    /// Known queue codes get their Korean name; an unknown code is shown as it came, a blank one as "-".
    /// </summary>
    private static string ResolveValorantGameModeDisplayName(string? mode)
    {
        var raw = (mode ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return "-";
        }

        // Normalize turns any unknown code into competitive, so only the real code keeps that name.
        var normalized = ValorantMarketingGameModes.Normalize(raw);
        return normalized != ValorantMarketingGameModes.Competitive
            || string.Equals(raw, ValorantMarketingGameModes.Competitive, StringComparison.OrdinalIgnoreCase)
            ? ValorantMarketingGameModes.ToDisplayName(normalized)
            : raw;
    }

    private static string GetMetricDisplayName(string metric, LeagueOfLegendsMarketingGoalMetricDefinition definition, string gameKind)
        => string.IsNullOrWhiteSpace(definition.DisplayName) ? metric : definition.DisplayName.Trim();

    /// <summary>Whole numbers get thousands separators; fractions keep up to two places.</summary>
    private static string FormatNumber(double value)
        => value.ToString("#,0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Keeps one value per sample under "metric#index", the keys TryGetTextValues reads as variants.
    /// </summary>
    private static void AddTextStatValue(IDictionary<string, string> textStats, string metric, int sampleIndex, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            textStats[metric + "#" + sampleIndex.ToString(CultureInfo.InvariantCulture)] = value.Trim();
        }
    }
}
