/*
 * Immutable positional records that carry store-linking data: a link request with credentials,
 * identity and endpoints, a result for each request, a catalog that pairs store snapshots with
 * request results, and a status query.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    public sealed record CentralStoreLinkCatalogResult(
        bool Success,
        string? Message,
        IReadOnlyList<CentralMemberStoreConnectionSnapshot> Stores,
        IReadOnlyList<CentralStoreLinkRequestResult> Requests);

    public sealed record CentralStoreLinkRequest(
        string? LoginId,
        string? Password,
        string? StoreId,
        string? StoreName,
        string? ComputerName,
        string? CertificateThumbprint,
        string? CounterServerEndpoint,
        int ApiPort,
        IReadOnlyList<string> Endpoints,
        string? RequestKey);

    /// <summary>
    /// Connection and RemoteIdentityReset default to null and false, so callers may construct it
    /// without them.
    /// </summary>
    public sealed record CentralStoreLinkRequestResult(
        bool Success,
        string? Message,
        string? RequestId,
        string? Status,
        string? StoreId,
        string? StoreName,
        string? Revision,
        CentralMemberStoreConnectionSnapshot? Connection = null,
        bool RemoteIdentityReset = false);

    /// <summary>
    /// A status check carries login, request key and machine identity, but no store or endpoint
    /// fields.
    /// </summary>
    public sealed record CentralStoreLinkRequestStatusRequest(
        string? LoginId,
        string? Password,
        string? RequestKey,
        string? ComputerName,
        string? CertificateThumbprint);
}
