/*
 * One store link request per account: target store, requesting machine and certificate, secret
 * request key, server-assigned id, status and endpoints.
 */
namespace ElbeDex;

public sealed record CentralStoreLinkRequestHandle(
    string LoginId,
    string StoreId,
    string StoreName,
    string ComputerName,
    string CertificateThumbprint,
    string RequestKey,
    string RequestId = "",
    string Status = "unconfirmed",
    string CounterServerEndpoint = "",
    int ApiPort = LocalServerDefaults.Port,
    IReadOnlyList<string>? Endpoints = null,
    string RemoteDeviceKey = "");
