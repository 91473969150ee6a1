/*
 * Immutable positional records carry weather settings, location entries and outdoor weather
 * requests; they hold only data with value equality, and defaults fill any omitted optional
 * values.
 */
namespace ElbeDex;

/// <summary>
/// Omitted values give CacheMinutes 10, an empty mid-range key and a fixed service URL.
/// </summary>
public sealed record CentralWeatherSettingsUpdateRequest(
    bool IsEnabled,
    string KmaApiKey,
    int CacheMinutes = 10,
    string MidKmaApiKey = "",
    string MidForecastServiceUrl = "https://apis.data.go.kr/1360000/MidFcstInfoService");

/// <summary>
/// Timestamps are strings that default to empty rather than null.
/// </summary>
public sealed record CentralWeatherLocationSnapshot(
    string LocationId,
    string Sido,
    string Sigungu,
    string Eupmyeon,
    string LocationName,
    int Nx,
    int Ny,
    bool IsEnabled = true,
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "",
    string LastRequestedAtUtc = "");

/// <summary>
/// Unlike the snapshot, it carries no LocationId or timestamps.
/// </summary>
public sealed record CentralWeatherLocationUpsertRequest(
    string Sido,
    string Sigungu,
    string Eupmyeon,
    string LocationName,
    int Nx,
    int Ny,
    bool IsEnabled = true);

/// <summary>
/// Callers may omit ForceRefresh, which defaults to false, and the location fields, which default
/// to empty.
/// </summary>
public sealed record CentralOutdoorWeatherRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string LocationName,
    int Nx,
    int Ny,
    bool ForceRefresh = false,
    string LocationId = "",
    string Sido = "",
    string Sigungu = "",
    string Eupmyeon = "");
