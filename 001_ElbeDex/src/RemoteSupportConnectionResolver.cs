/*
 * Works out which store a remote support connection belongs to and which credentials it carries.
 * CreateForRequester passes the enroll and store tokens only to sessions authenticated by the
 * store token from a private or loopback address; other requesters get the store id alone.
 * ViaDbServer builds a reusable async resolver that prefers a freshly loaded identity, caches its
 * store id on disk, and otherwise falls back to that cache and then to the caller's fallback.
 */
using System.Net;

namespace ElbeDex;

public sealed record RemoteSupportIdentitySnapshot(
    string StoreId,
    string EnrollToken = "",
    string StoreApiToken = "")
{
    /// <summary>
    /// 매장 API 토큰으로 인증되고 private/loopback 주소에서 온 요청에만
    /// enroll 토큰과 매장 토큰을 넘긴다.
    /// </summary>
    public static RemoteSupportIdentitySnapshot CreateForRequester(
        RemoteSupportConnection connection,
        string enrollToken,
        bool serverTokenAuthenticated,
        IPAddress? requesterAddress)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Both the token check and a private or loopback address are required; either one alone
        // blanks both tokens.
        var directServerSession = serverTokenAuthenticated && LocalNetworkHelper.IsPrivateOrLoopback(requesterAddress);
        return new RemoteSupportIdentitySnapshot(
            connection.StoreId,
            directServerSession ? enrollToken : string.Empty,
            directServerSession ? connection.StoreToken : string.Empty);
    }
}

public static class RemoteSupportConnectionResolver
{
    public static Func<CancellationToken, Task<RemoteSupportConnection?>> ViaDbServer(
        string appId,
        Func<RemoteSupportIdentitySnapshot> loadIdentity,
        Func<string> storeToken,
        Func<string?>? fallback = null,
        string? cacheDirectory = null)
    {
        // Computed once when the resolver is built, with one cache file per application id.
        var cachePath = Path.Combine(
            cacheDirectory ?? Path.Combine(StoragePaths.BaseDirectory, "remote-support"),
            $"store-{RemoteSupportProtocol.NormalizeAppId(appId)}.txt");
        return async cancellationToken =>
        {
            // Without a store token the resolver returns null at once and loadIdentity is never
            // called.
            var token = (storeToken() ?? string.Empty).Trim();
            if (token.Length == 0)
            {
                return null;
            }
            var storeId = string.Empty;
            var enrollToken = string.Empty;
            try
            {
                // Task.Run honours the token only before loadIdentity starts.
                var identity = await Task.Run(loadIdentity, cancellationToken).ConfigureAwait(false);
                storeId = InputSecurity.NormalizeIdentifier(identity?.StoreId, 80, string.Empty);
                // An enroll token is kept only if it is 64 lowercase hex characters.
                enrollToken = RemoteSupportProtocol.IsEnrollToken(identity?.EnrollToken)
                    ? identity!.EnrollToken!
                    : string.Empty;
                // The identity's store API token replaces the token from storeToken only when a
                // store id was loaded as well.
                if (storeId.Length > 0 && !string.IsNullOrWhiteSpace(identity?.StoreApiToken))
                {
                    token = identity!.StoreApiToken!.Trim();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                // 읽기가 막히면 마지막으로 확인한 식별자를 사용한다.
            }
            if (storeId.Length > 0)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                    // The cache is rewritten only when its trimmed content differs from the
                    // current store id.
                    if (!File.Exists(cachePath) || !string.Equals(File.ReadAllText(cachePath).Trim(), storeId, StringComparison.Ordinal))
                    {
                        File.WriteAllText(cachePath, storeId);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            else
            {
                try
                {
                    // On this path enrollToken stays empty and the token from storeToken is used.
                    storeId = File.Exists(cachePath) ? InputSecurity.NormalizeIdentifier(File.ReadAllText(cachePath), 80, string.Empty) : string.Empty;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                if (storeId.Length == 0 && fallback != null)
                {
                    storeId = InputSecurity.NormalizeIdentifier(fallback(), 80, string.Empty);
                }
            }
            // Null when no source produced a store id.
            return storeId.Length == 0 ? null : new RemoteSupportConnection(storeId, token, enrollToken);
        };
    }
}
