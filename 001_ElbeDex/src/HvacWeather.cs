/*
 * Keeps the climate settings' weather location in step with central weather locations. It turns a
 * location into an upsert request, copies a location into settings or restores one from saved
 * settings, compares a candidate with the saved location and builds display names. Text is trimmed
 * and runs of whitespace in names are collapsed, so comparisons and display do not depend on
 * spacing. A location is usable only with positive grid coordinates, and a registered one has an
 * id starting with RegisteredLocationIdPrefix. The methods keep no state and throw
 * ArgumentNullException for null snapshots.
 */
using System.Text.Json;

namespace ElbeDex;

// 외부 날씨(중앙 위치) 조회/변경/표시 규칙.
public static class HvacWeather
{
    // 중앙 위치 중 이 접두어로 시작하는 것만 "사용자가 설정한" 등록 위치다.
    public const string RegisteredLocationIdPrefix = "weather-";

    /// <summary>
    /// The name falls back to the joined address parts when the location has no name of its own.
    /// </summary>
    public static CentralWeatherLocationUpsertRequest ToUpsertRequest(CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(location);

        return new CentralWeatherLocationUpsertRequest(
            Clean(location.Sido),
            Clean(location.Sigungu),
            Clean(location.Eupmyeon),
            LocationNameOf(location),
            location.Nx,
            location.Ny,
            true);
    }

    /// <summary>
    /// Returns a copy of climate; text values are trimmed, the name is built as in LocationNameOf,
    /// and the grid values are copied unchanged.
    /// </summary>
    public static IotClimateAutomationSettingsSnapshot WithLocation(
        IotClimateAutomationSettingsSnapshot climate,
        CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(climate);
        ArgumentNullException.ThrowIfNull(location);

        return climate with
        {
            WeatherLocationId = Clean(location.LocationId),
            WeatherSido = Clean(location.Sido),
            WeatherSigungu = Clean(location.Sigungu),
            WeatherEupmyeon = Clean(location.Eupmyeon),
            WeatherLocationName = LocationNameOf(location),
            WeatherNx = location.Nx,
            WeatherNy = location.Ny
        };
    }

    public static bool IsSameAsSaved(
        IotClimateAutomationSettingsSnapshot saved,
        CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(location);

        // A matching id decides first; a saved id that is empty after trimming never matches by
        // id, so the check below is used instead.
        var savedLocationId = Clean(saved.WeatherLocationId);
        if (savedLocationId.Length > 0
            && string.Equals(savedLocationId, Clean(location.LocationId), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The fallback needs equal grid values and display names that match ignoring case, e.g. a
        // saved name "A  B" and a location name " a b" become "A B" and "a b" and match.
        return saved.WeatherNx == location.Nx
            && saved.WeatherNy == location.Ny
            && string.Equals(DisplayName(saved), LocationNameOf(location), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Restores all seven weather fields from saved onto the draft without cleaning them, leaving
    /// the draft's other settings as they are.
    /// </summary>
    public static IotClimateAutomationSettingsSnapshot WithSavedLocation(
        IotClimateAutomationSettingsSnapshot draft,
        IotClimateAutomationSettingsSnapshot saved)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(saved);

        return draft with
        {
            WeatherLocationId = saved.WeatherLocationId,
            WeatherSido = saved.WeatherSido,
            WeatherSigungu = saved.WeatherSigungu,
            WeatherEupmyeon = saved.WeatherEupmyeon,
            WeatherLocationName = saved.WeatherLocationName,
            WeatherNx = saved.WeatherNx,
            WeatherNy = saved.WeatherNy
        };
    }

    public static string DisplayName(IotClimateAutomationSettingsSnapshot climate)
    {
        ArgumentNullException.ThrowIfNull(climate);

        // The stored name wins; Sido, Sigungu and Eupmyeon are joined only when it is empty or
        // whitespace.
        return FirstNotEmpty(
            Collapse(climate.WeatherLocationName),
            JoinParts(climate.WeatherSido, climate.WeatherSigungu, climate.WeatherEupmyeon));
    }

    public static bool HasRegion(IotClimateAutomationSettingsSnapshot climate)
    {
        ArgumentNullException.ThrowIfNull(climate);

        // Zero or negative grid values mean no region is set.
        return climate.WeatherNx > 0 && climate.WeatherNy > 0;
    }

    public static bool IsRegistered(CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(location);

        // The prefix test ignores case and leading spaces.
        return Clean(location.LocationId).StartsWith(RegisteredLocationIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRegistered(IotClimateAutomationSettingsSnapshot climate)
    {
        ArgumentNullException.ThrowIfNull(climate);

        return Clean(climate.WeatherLocationId).StartsWith(RegisteredLocationIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the same grid rule as HasRegion to a candidate location.
    /// </summary>
    public static bool CanSelect(CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(location);

        return location.Nx > 0 && location.Ny > 0;
    }

    public static string LocationNameOf(CentralWeatherLocationSnapshot location)
    {
        ArgumentNullException.ThrowIfNull(location);

        return FirstNotEmpty(
            Collapse(location.LocationName),
            JoinParts(location.Sido, location.Sigungu, location.Eupmyeon));
    }

    // 변경 기록 값(기후 설정 JSON)을 날씨 위치 표시명으로 바꾼다. 읽을 수 없으면 빈 문자열이다.
    public static string DisplayNameOfChangeValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            var climate = JsonSerializer.Deserialize<IotClimateAutomationSettingsSnapshot>(value, HvacChangeSet.JsonOptions);
            // A JSON literal null deserializes to null and gives an empty string.
            return climate is null ? string.Empty : DisplayName(climate);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
        catch (NotSupportedException)
        {
            // Exceptions of other types are not caught and reach the caller.
            return string.Empty;
        }
    }

    private static string Clean(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Split with no separators splits on any whitespace, so tabs and newlines also collapse into
    /// single spaces; null gives an empty string.
    /// </summary>
    private static string Collapse(string? value) => string.Join(
        ' ',
        (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Empty parts are dropped so no double spaces appear, e.g. ("A", "", " B ") gives "A B".
    /// </summary>
    private static string JoinParts(params string[] parts) => string.Join(
        ' ',
        parts.Select(Collapse).Where(part => part.Length > 0));

    /// <summary>
    /// Returns the first non-empty value, or an empty string when every value is empty.
    /// </summary>
    private static string FirstNotEmpty(params string[] values) => values.FirstOrDefault(value => value.Length > 0) ?? string.Empty;
}
