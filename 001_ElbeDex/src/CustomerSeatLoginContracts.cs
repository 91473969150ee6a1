/*
 * Seat login records; the bridge form repeats the seat challenge and adds a verified member id and
 * credential revision.
 */
namespace ElbeDex;

public sealed record CustomerSeatLoginRequest(
    string StoreId,
    int SeatNumber,
    string Challenge);

public sealed record CustomerSeatLoginBridgeRequest(
    string StoreId,
    int SeatNumber,
    string Challenge,
    string VerifiedMemberId,
    string CredentialRevision);
