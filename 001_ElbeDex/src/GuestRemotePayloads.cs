/*
 * Holds shared constants for guest remote launching: URI schemes, launcher file names, a header
 * name and lifetimes. It also has a helper that blanks host credentials in a connect result.
 */
namespace ElbeDex;

public static class GuestRemoteDefaults
{
    public const string ProtocolScheme = "pccafe-guest-remote";
    public const string CrmProtocolScheme = "pccafe-crm-remote";
    public const string LauncherPackageFileName = "PcCafeGuestRemote.zip";
    public const string LauncherEntryFileName = "PcCafeGuestRemote.exe";
    public const string DefaultAppName = "Desktop";
    public const string SeatCapabilityHeaderName = "X-PcCafe-Guest-Remote-Capability";
    /// <summary>
    /// Placeholder put in place of the host user name and password in successful results.
    /// </summary>
    public const string WithheldConnectionCredential = "withheld";
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    public static readonly TimeSpan MaxSessionLifetime = TimeSpan.FromDays(7);
    public static readonly TimeSpan LaunchTicketLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// On success the user name and password become the placeholder; on failure they become empty.
    /// The seat capability token is cleared in both cases. A copy is made with `with`, so the input
    /// record is left unchanged.
    /// </summary>
    public static GuestRemoteConnectResult WithholdHostCredentials(GuestRemoteConnectResult result)
        => result.Success
            ? result with
            {
                ConnectionUserName = WithheldConnectionCredential,
                ConnectionPassword = WithheldConnectionCredential,
                SeatCapabilityToken = string.Empty,
            }
            : result with
            {
                ConnectionUserName = string.Empty,
                ConnectionPassword = string.Empty,
                SeatCapabilityToken = string.Empty,
            };
}

public sealed record GuestRemoteLockLinkRequest(
    string PcNumber,
    string MemberId,
    string MemberName,
    string PhoneNumber);
