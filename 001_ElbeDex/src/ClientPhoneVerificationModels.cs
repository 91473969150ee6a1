/*
 * Immutable records hold the inputs and outcomes of an SMS send charged against store credits and
 * of a two-step phone check, linked by the VerificationId that the start result returns and that
 * the confirm request and recovery lookup also carry.
 */
using System.ComponentModel.DataAnnotations;

namespace ElbeDex;

/// <summary>
/// The provider fields default to empty strings, zero counts and false, so a result can be built
/// without any provider reply.
/// </summary>
public sealed record CentralSmsSendResult(
    bool Success,
    string Message,
    string MessageType,
    decimal ChargedCredits,
    CentralStoreSnapshot Store,
    CentralCreditLedgerEntrySnapshot LedgerEntry,
    string ProviderCode = "",
    string ProviderMessage = "",
    string ProviderMessageId = "",
    int ProviderSuccessCount = 0,
    int ProviderErrorCount = 0,
    bool TestMode = false);

public sealed record ClientPhoneVerificationStartRequest(string PhoneNumber);

/// <summary>
/// ChargedCredits defaults to 0m when it is omitted.
/// </summary>
public sealed record ClientPhoneVerificationStartResult(
    bool Success,
    string Message,
    string VerificationId,
    decimal ChargedCredits = 0m);

public sealed record ClientPhoneVerificationConfirmRequest(
    string VerificationId,
    string PhoneNumber,
    string Code);

/// <summary>
/// The verified fields stay empty strings unless set, and VerifiedAtUtc is held as text.
/// </summary>
public sealed record ClientPhoneVerificationConfirmResult(
    bool Success,
    string Message,
    string VerificationId,
    string VerifiedPhoneNumber = "",
    string VerifiedAtUtc = "");

public sealed record ClientMemberAccountRecoveryLookupRequest(
    string VerificationId);
