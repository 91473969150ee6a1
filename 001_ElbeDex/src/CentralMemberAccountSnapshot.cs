/*
 * Holds one member account as an immutable positional record, with identity, a salted password
 * hash and its iteration count, store lists, flags, owner and customer login state, and nested
 * snapshots. As a record it compares by value and changes only through a copy made with a
 * with-expression.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Only the first ten parameters are required. Any later one may be omitted: lists and nested
/// snapshots then become null, strings empty, flags false, and Grade "member".
/// </summary>
public sealed record CentralMemberAccountSnapshot(
    string MemberId,
    string LoginId,
    string DisplayName,
    string PasswordSaltBase64,
    string PasswordHashBase64,
    int PasswordIterations,
    bool IsActive,
    IReadOnlyList<string> StoreIds,
    string CreatedAtUtc,
    string UpdatedAtUtc,
    IReadOnlyList<string>? AllowedStoreIds = null,
    string PhoneNumber = "",
    string BusinessRegistrationNumber = "",
    string BusinessName = "",
    string IdentityVerifiedAtUtc = "",
    string IdentityDupInfoHash = "",
    CentralMemberBusinessDocumentSnapshot? BusinessDocument = null,
    string Nationality = "",
    string Email = "",
    string Grade = "member",
    bool CanManageSite = false,
    string Nickname = "",
    string WebSessionsValidAfterUtc = "",
    CentralMemberAvatarSnapshot? Avatar = null,
    CentralMemberSignupConsentSnapshot? SignupConsent = null,
    bool AutoApproveStoreDevices = false,
    string SignupRehearsalLastUsedAtUtc = "",
    string OwnerLoginTokenHash = "",
    string OwnerLoginIssuedAtUtc = "",
    IReadOnlyList<string>? OwnerBoundDeviceTokenHashes = null,
    bool OwnerLoginEnabled = false,
    string CustomerLoginTokenHash = "",
    string CustomerLoginIssuedAtUtc = "",
    IReadOnlyList<CentralOwnerLoginDeviceSnapshot>? OwnerLoginDevices = null,
    bool OwnerAdditionalLoginsBlocked = false,
    string OwnerLoginBlockChangedAtUtc = "");
