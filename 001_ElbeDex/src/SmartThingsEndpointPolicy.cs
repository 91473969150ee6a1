using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;

namespace ElbeDex;

/// <summary>
/// Keeps SmartThings' HTTPS callback contract while distinguishing a stable
/// customer-owned HTTPS endpoint from the temporary trycloudflare.com tunnel.
/// </summary>
public static class SmartThingsEndpointPolicy
{
    public const string ReadinessPath = "api/iot/smartthings/oauth/ready";
    public const string ReadinessMarker = "pccafe-smartthings-callback-ready";
    public const string ConfirmationHost = "api.smartthings.com";

    private const int MaximumConfirmationUrlLength = 2048;
    private const int MaximumAppIdLength = 64;

    /// <summary>
    /// SmartThings' Cast OAuth callback must be HTTPS and cannot use loopback,
    /// a LAN-only host, or another private hostname that the cloud cannot
    /// reach. Such local installations need a tunnel or public domain.
    /// </summary>
    public static bool NeedsPublicTunnel(string address)
    {
        // Any unparsable, non-HTTPS, credential-bearing or fragment-bearing address counts as
        // unreachable, so callers treat it as needing a tunnel.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0)
        {
            return true;
        }

        // A trailing dot is stripped so "hub.local." still matches the ".local" suffix checks and
        // an FQDN is not mistaken for a public name.
        var host = uri.DnsSafeHost.TrimEnd('.');
        return uri.IsLoopback
            || IPAddress.TryParse(host, out _)
            || !host.Contains('.')
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".home.arpa", StringComparison.OrdinalIgnoreCase)
            || IsTemporaryTunnel(address);
    }

    public static bool IsTemporaryTunnel(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
               && IsCloudflareTunnelHost(uri.DnsSafeHost);
    }

    /// <summary>
    /// Cloudflare assigns trycloudflare.com hostnames. Subdomains are rejected
    /// just like the whole-host form because copied URLs can expire.
    /// </summary>
    public static bool IsCloudflareTunnelHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim().TrimEnd('.');
        // A host may arrive with a port, as in "x.trycloudflare.com:443"; only text before the
        // colon is compared. A leading colon gives index 0 and is left untouched.
        var portSeparator = normalized.IndexOf(':');
        if (portSeparator > 0)
        {
            normalized = normalized[..portSeparator];
        }

        return normalized.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "trycloudflare.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only SmartThings' documented OAuth verification endpoint.
    /// The SmartThings app ID is then recovered from the exact path shape.
    /// </summary>
    public static bool TryValidateConfirmationUrl(string? value, [NotNullWhen(true)] out Uri? confirmationUri)
    {
        confirmationUri = null;
        // Length is checked before parsing so oversized input never reaches Uri parsing; the host
        // must match exactly, so subdomains fail.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumConfirmationUrlLength
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !string.Equals(uri.Host, ConfirmationHost, StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0)
        {
            return false;
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The path may carry an optional "v1" version segment; the offset shifts the checks so
        // "/v1/apps/{id}/confirm-registration" and "/apps/{id}/confirm-registration" both pass,
        // and any extra or missing segment fails.
        var offset = segments.Length > 0 && segments[0] == "v1" ? 1 : 0;
        if (segments.Length != offset + 3
            || segments[offset] != "apps"
            || segments[offset + 2] != "confirm-registration"
            || !IsAppId(segments[offset + 1]))
        {
            return false;
        }

        confirmationUri = uri;
        return true;
    }

    private static bool IsAppId(string value)
    {
        // The ID must be 1 to 64 ASCII letters, digits or hyphens.
        return value.Length is > 0 and <= MaximumAppIdLength
               && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
    }
}
