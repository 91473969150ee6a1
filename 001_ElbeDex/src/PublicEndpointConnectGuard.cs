using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ElbeDex;

/// <summary>
/// Refuses an HTTP connection attempt whose DNS resolution yields no public
/// address, and connects only to the public addresses it resolved. Because the
/// guard connects to resolved IP literals, a name validated at URL-parse time
/// cannot later resolve to a private address for this connection.
/// </summary>
public static class PublicEndpointConnectGuard
{
    /// <summary>
    /// Meant to be used as a SocketsHttpHandler connect callback. A literal IP host skips DNS but
    /// still goes through the public-address check below.
    /// </summary>
    public static async ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        IPAddress[] addresses;
        if (IPAddress.TryParse(endpoint.Host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            addresses = await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken)
                .ConfigureAwait(false);
        }

        var publicAddresses = new List<IPAddress>();
        foreach (var address in addresses)
        {
            // IPv4-mapped IPv6 answers are unwrapped first, so a mapped private IPv4 address is
            // judged by IPv4 rules and not waved through as IPv6.
            var normalized = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
            if (LocalNetworkHelper.IsPublicUnicastAddress(normalized))
            {
                publicAddresses.Add(normalized);
            }
        }

        // Only public addresses are tried; private answers are dropped before
        // any connection attempt.
        if (publicAddresses.Count == 0)
        {
            throw new HttpRequestException(
                $"'{endpoint.Host}' did not resolve to a public address, so the connection was refused.");
        }

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Only the filtered list is used here, and the host name is never resolved again, so a
            // second DNS answer cannot swap in a private address.
            await socket.ConnectAsync(publicAddresses.ToArray(), endpoint.Port, cancellationToken)
                .ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // The socket is disposed here on failure or cancellation. On success the returned
            // NetworkStream owns it.
            socket.Dispose();
            throw;
        }
    }
}
