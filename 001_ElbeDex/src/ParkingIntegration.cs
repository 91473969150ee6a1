/*
 * Holds the parking provider identifiers and the connection settings used to reach a parking site.
 * Provider strings are normalised so that any unknown, empty or null value becomes "none". For the
 * iparking site it also parses the lot area and checks host names. The settings snapshot decides
 * from its own fields whether the integration counts as configured and verified. The view record
 * exposes only whether a password is set, not the password itself.
 */
using System.Linq;

namespace ElbeDex;

public static class ParkingIntegrationProviders
{
    public const string None = "none";
    public const string ParkingWeb = "parkingweb";
    public const string IParking = "iparking";

    public static IReadOnlyList<string> All { get; } = [None, ParkingWeb, IParking];

    public static string Normalize(string provider)
    {
        string value = (provider ?? string.Empty).Trim().ToLowerInvariant();
        return value is ParkingWeb or IParking ? value : None;
    }

    public static string DisplayName(string provider) => Normalize(provider) switch
    {
        ParkingWeb => "PARKINGWEB",
        IParking => "아이파킹",
        _ => "미설정"
    };
}

public static class IParkingSiteDefaults
{
    public const string SiteUrl = "http://members.iparking.co.kr";

    public static readonly string[] AllowedHostSuffixes = ["iparking.co.kr", "parkingcloud.co.kr"];

    /// <summary>
    /// An empty lot area is accepted and yields empty outputs. Otherwise it must be two groups of 1
    /// to 10 ASCII digits joined by a single hyphen: "123-45" gives store "123" and park "45",
    /// while "12-3-4" and "12-a" fail.
    /// </summary>
    public static bool TryParseStoreAndLot(string lotArea, out string storeSeq, out string parkSeq)
    {
        storeSeq = string.Empty;
        parkSeq = string.Empty;
        string value = (lotArea ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return true;
        }
        string[] parts = value.Split('-');
        if (parts.Length != 2 || parts[0].Length is 0 or > 10 || parts[1].Length is 0 or > 10
            || !parts[0].All(char.IsAsciiDigit) || !parts[1].All(char.IsAsciiDigit))
        {
            return false;
        }
        storeSeq = parts[0];
        parkSeq = parts[1];
        return true;
    }

    public static bool IsAllowedHost(string host)
    {
        string value = (host ?? string.Empty).Trim();
        return value.Length > 0 &&
            AllowedHostSuffixes.Any(suffix => value.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                || value.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record ParkingIntegrationSettingsSnapshot(
    string Provider = ParkingIntegrationProviders.None,
    string SiteUrl = "",
    string UserId = "",
    string Password = "",
    string LotArea = "",
    bool AllowPaidTickets = false,
    int MaxPaidTicketCostWon = 0,
    string VerifiedConnectionKey = "",
    string VerifiedAtUtc = "",
    string UpdatedAtUtc = "")
{
    public string ConnectionKey => ParkingIntegrationSettingsDefaults.BuildConnectionKey(SiteUrl, UserId, Password, LotArea);
    public bool IsParkingWeb => ParkingIntegrationProviders.Normalize(Provider) == ParkingIntegrationProviders.ParkingWeb;
    public bool IsIParking => ParkingIntegrationProviders.Normalize(Provider) == ParkingIntegrationProviders.IParking;
    public bool HasProvider => IsParkingWeb || IsIParking;
    /// <summary>
    /// The lot area is not needed for the settings to count as configured.
    /// </summary>
    public bool IsConfigured => HasProvider && SiteUrl.Length > 0 && UserId.Length > 0 && Password.Length > 0;
    /// <summary>
    /// Verification holds only while the stored key matches the key rebuilt from the current site
    /// URL, user id, password and lot area. Editing any of these four fields drops IsVerified back
    /// to false.
    /// </summary>
    public bool IsVerified => IsConfigured
        && VerifiedConnectionKey.Length > 0
        && string.Equals(VerifiedConnectionKey, ConnectionKey, StringComparison.Ordinal);
}

public sealed record ParkingIntegrationSettingsView(
    string Provider,
    string SiteUrl,
    string UserId,
    bool HasPassword,
    string LotArea,
    bool AllowPaidTickets,
    int MaxPaidTicketCostWon,
    bool IsVerified,
    string VerifiedAtUtc,
    string UpdatedAtUtc);
