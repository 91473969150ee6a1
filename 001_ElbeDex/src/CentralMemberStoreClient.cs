/*
 * Immutable records for store registration and link checks: registration input and outcome,
 * per-store member-link status, a link-check result pairing store and link data with an optional
 * error, and catalog request credentials.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Endpoints may be omitted, and is then null.
/// </summary>
public sealed record CentralMemberStoreRegistrationRequest(
    string LoginId,
    string Password,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string ComputerName,
    string ApiToken,
    string CertificateThumbprint,
    int ApiPort,
    IReadOnlyList<string>? Endpoints = null);

public sealed record CentralMemberStoreRegistrationResult(
    bool Success,
    string Message,
    bool IsAllowed,
    CentralMemberStoreConnectionSnapshot? Store);

public sealed record CentralStoreMemberLinkSnapshot(
    string StoreId,
    string StoreName,
    bool MemberLinked,
    bool IsAllowed,
    bool DbServerRelinkPending = false);

/// <summary>
/// MemberLinkError defaults to null; Store and MemberLink are nullable too.
/// </summary>
public sealed record CentralStoreLinkCheckResult(
    CentralStoreSnapshot? Store,
    CentralStoreMemberLinkSnapshot? MemberLink,
    Exception? MemberLinkError = null);

public sealed record CentralStoreLinkCatalogRequest(
    string LoginId,
    string Password,
    string ComputerName,
    string CertificateThumbprint);
