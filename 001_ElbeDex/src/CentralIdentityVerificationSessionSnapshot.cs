/*
 * Immutable record holding one identity verification session: store and counter-server details,
 * request data, status, charged credits, ledger entry and timestamps, all kept as strings except
 * credits.
 */
namespace ElbeDex;

/// <summary>
/// Every parameter after ExpiresAtUtc defaults to an empty string, so a snapshot can be built
/// before result fields are known.
/// </summary>
public sealed record CentralIdentityVerificationSessionSnapshot(
    string VerificationId,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string Purpose,
    string RequestSequence,
    string EncodedData,
    string CallbackToken,
    string VerificationUrl,
    string Status,
    string Message,
    decimal ChargedCredits,
    string LedgerEntryId,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    string CompletedAtUtc = "",
    string CipherTime = "",
    string ResponseSequence = "",
    string AuthType = "",
    string Name = "",
    string BirthDate = "",
    string Gender = "",
    string NationalInfo = "",
    string DupInfo = "",
    string ConnInfo = "",
    string MobileNo = "",
    string MobileCo = "",
    string AgeStatus = "",
    string ClientTokenHash = "",
    string ClaimedMemberId = "",
    string BrowserBindingHash = "");
