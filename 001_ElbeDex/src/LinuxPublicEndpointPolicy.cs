namespace ElbeDex;

/// <summary>
/// Default of <see cref="LocalServerConnectionProfile.RequirePublicEndpointAddresses"/>. The store's
/// local server is reached over the LAN (plain addresses such as 192.168.x.x or 127.0.0.1), so a
/// new or older profile does not demand public HTTPS endpoints; a supplier-hosted profile turns the
/// requirement on explicitly.
/// </summary>
public static class LinuxPublicEndpointPolicy
{
    public const bool DefaultSupplierScopedRequireExplicitEndpoints = false;
}
