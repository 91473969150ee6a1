/*
 * Immutable records for customer seat control: requests naming a store with an optional session
 * and minute count, and views of a seat session and a captured screen.
 */
namespace ElbeDex;

public sealed record CustomerSeatControlRequest(
    string StoreId,
    string SessionId = "",
    int Minutes = 0);

public sealed record CustomerSeatControlBridgeRequest(
    string StoreId,
    string VerifiedMemberId,
    string CredentialRevision,
    string SessionId = "",
    int Minutes = 0);

public sealed record CustomerSeatSessionView(
    string StoreId,
    string StoreName,
    int SeatNumber,
    string SessionId,
    bool IsLocked,
    string ReservationEndsAtUtc,
    bool Online);

/// <summary>
/// The capture time is carried as a string, and the image is JPEG bytes encoded as Base64 text.
/// </summary>
public sealed record CustomerSeatScreenView(
    string SessionId,
    string CapturedAtUtc,
    int Width,
    int Height,
    string JpegBase64);
