/*
 * Request records for guest-remote public sign-in and for member actions on a session.
 */
namespace ElbeDex;

public sealed record GuestRemotePublicAuthRequest(
    string SessionId,
    string MemberId,
    string Password);

public sealed record GuestRemotePublicActionRequest(
    string SessionId,
    string MemberId,
    string Action,
    int AutoShutdownMinutes = 0,
    string CapabilityToken = "");
