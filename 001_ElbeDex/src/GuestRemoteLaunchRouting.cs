/*
 * Maps a launch URI to a GuestRemoteLaunchKind by its scheme and host, returning false for
 * relative URIs and for unknown schemes or hosts.
 */
namespace ElbeDex;

public static class GuestRemoteLaunchRouting
{
    public static bool TryGetKind(Uri uri, out GuestRemoteLaunchKind kind)
    {
        kind = GuestRemoteLaunchKind.Guest;
        // Scheme and Host throw on a relative Uri, so this check must come first.
        if (!uri.IsAbsoluteUri)
        {
            return false;
        }

        // Under the CRM scheme, kind is set to Crm before the host check, so a false return can
        // still leave kind as Crm.
        if (uri.Scheme.Equals(GuestRemoteDefaults.CrmProtocolScheme, StringComparison.OrdinalIgnoreCase))
        {
            kind = GuestRemoteLaunchKind.Crm;
            return uri.Host.Equals("crm", StringComparison.OrdinalIgnoreCase);
        }

        if (!uri.Scheme.Equals(GuestRemoteDefaults.ProtocolScheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Host matching is case-insensitive through lowercasing; an unknown host returns false
        // with kind left as Guest.
        switch (uri.Host.ToLowerInvariant())
        {
            case "connect":
                kind = GuestRemoteLaunchKind.Guest;
                return true;
            case "vnc":
                kind = GuestRemoteLaunchKind.MonitorVnc;
                return true;
            case "crm":
                kind = GuestRemoteLaunchKind.Crm;
                return true;
            default:
                return false;
        }
    }
}
