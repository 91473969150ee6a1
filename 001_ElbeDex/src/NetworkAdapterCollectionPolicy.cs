/*
 * Picks the network adapter to treat as the machine's active physical link.
 * DefaultRouteInterfaceIndex asks Windows which interface would route toward a fixed internet
 * address, returning 0 when that is unavailable. The public SelectActivePhysicalInterface passes
 * that index, with the IPv4 index and default-gateway helpers, into the internal overload, whose
 * delegates let those lookups be replaced. Adapters that are down, of another type, named like a
 * virtual adapter or reporting no speed are skipped, and the rest are ranked by route match,
 * gateway and speed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ElbeDex;

public static class NetworkAdapterCollectionPolicy
{
    private static readonly string[] VirtualAdapterMarkers =
    [
        "virtual",
        "hyper-v",
        "hyperv",
        "vethernet",
        "vswitch",
        "vmware",
        "virtualbox",
        "wsl",
        "loopback",
        "tunnel",
        "pseudo",
        "vpn",
        "tap-windows",
        "tap adapter",
        "wintun",
        "wireguard",
        "tailscale",
        "zerotier",
        "hamachi",
        "softether",
        "ndiswan",
        "bluetooth"
    ];

    // Resolve the OS egress adapter without sending packets. The literal is 8.8.8.8
    // in Windows' in-memory sockaddr_in byte order.
    private static readonly uint InternetProbeAddress = BitConverter.ToUInt32(
        IPAddress.Parse("8.8.8.8").GetAddressBytes(),
        0);

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destinationAddress, out uint bestInterfaceIndex);

    /// <summary>
    /// Case-insensitive substring match on either name or description, so "vEthernet (Default
    /// Switch)" matches "vethernet"; a null name or description never matches.
    /// </summary>
    public static bool IsVirtualAdapter(string? name, string? description) =>
        VirtualAdapterMarkers.Any(marker =>
            (name?.Contains(marker, StringComparison.OrdinalIgnoreCase) ?? false)
            || (description?.Contains(marker, StringComparison.OrdinalIgnoreCase) ?? false));

    public static NetworkInterface? SelectActivePhysicalInterface(
        IEnumerable<NetworkInterface> adapters,
        int routeInterfaceIndex = 0)
    {
        return SelectActivePhysicalInterface(adapters, routeInterfaceIndex, Ipv4InterfaceIndex, HasIpv4DefaultGateway);
    }

    internal static NetworkInterface? SelectActivePhysicalInterface(
        IEnumerable<NetworkInterface> adapters,
        int routeInterfaceIndex,
        Func<NetworkInterface, int> interfaceIndexOf,
        Func<NetworkInterface, bool> hasDefaultGateway)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        NetworkInterface? selectedRouteInterface = null;
        NetworkInterface? selectedExternalFastEthernet = null;
        NetworkInterface? selectedExternalInterface = null;
        NetworkInterface? fastestHardware = null;
        // Speed maxima start at 0 and every surviving adapter has positive speed, so the first
        // surviving adapter always becomes fastestHardware.
        long highestExternalFastEthernetSpeed = 0;
        long highestExternalSpeed = 0;
        long highestHardwareSpeed = 0;

        foreach (var adapter in adapters)
        {
            try
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                        or NetworkInterfaceType.Ethernet3Megabit
                        or NetworkInterfaceType.FastEthernetT
                        or NetworkInterfaceType.FastEthernetFx
                        or NetworkInterfaceType.Wireless80211
                        or NetworkInterfaceType.GigabitEthernet)
                    || IsVirtualAdapter(adapter.Name, adapter.Description))
                {
                    continue;
                }

                var speed = adapter.Speed;
                // Adapters reporting zero or negative speed are excluded from every tier,
                // including the route match.
                if (speed <= 0)
                {
                    continue;
                }

                // Only the first adapter matching the route index is kept; an index of 0 disables
                // this tier.
                if (selectedRouteInterface is null && routeInterfaceIndex > 0 && interfaceIndexOf(adapter) == routeInterfaceIndex)
                {
                    selectedRouteInterface = adapter;
                }

                // The gateway lookup runs only when this adapter would raise at least one maximum,
                // and strict comparisons keep the earlier adapter on speed ties. Example: 100 Mbps
                // wired and 866 Mbps wireless, both with gateways, leave the wireless one in
                // selectedExternalFastEthernet and the wired one in selectedExternalInterface, and
                // the wired one is returned.
                if (speed > highestExternalFastEthernetSpeed || speed > highestExternalSpeed)
                {
                    if (hasDefaultGateway(adapter))
                    {
                        if (speed > highestExternalFastEthernetSpeed)
                        {
                            selectedExternalFastEthernet = adapter;
                            highestExternalFastEthernetSpeed = speed;
                        }

                        // Wireless adapters are kept out of this tier so a wired gateway path
                        // outranks a faster wireless one.
                        if (speed > highestExternalSpeed && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                        {
                            selectedExternalInterface = adapter;
                            highestExternalSpeed = speed;
                        }
                    }
                }

                if (speed > highestHardwareSpeed)
                {
                    fastestHardware = adapter;
                    highestHardwareSpeed = speed;
                }
            }
            catch (NetworkInformationException)
            {
                // Warm-up enumeration can transiently fail while an adapter changes state.
            }
        }

        // Fallback order: route interface, fastest wired gateway path,
        // fastest gateway path, fastest non-virtual hardware adapter.
        return selectedRouteInterface ?? selectedExternalInterface ?? selectedExternalFastEthernet ?? fastestHardware;
    }

    /// <summary>
    /// Returns the interface index Windows would use to reach the probe address, or 0 if the call
    /// fails, the index does not fit in an int, or iphlpapi.dll or its entry point cannot be
    /// loaded.
    /// </summary>
    public static int DefaultRouteInterfaceIndex()
    {
        try
        {
            return GetBestInterface(InternetProbeAddress, out var index) == 0 && index > 0 && index <= int.MaxValue
                ? (int)index
                : 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    private static int Ipv4InterfaceIndex(NetworkInterface adapter)
    {
        try
        {
            // An adapter without IPv4 properties yields 0, which never matches a positive route
            // index.
            return adapter.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
        }
        catch (NetworkInformationException)
        {
            return 0;
        }
    }

    private static bool HasIpv4DefaultGateway(NetworkInterface adapter)
    {
        try
        {
            return adapter.GetIPProperties().GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork
                && !gateway.Address.Equals(IPAddress.Any));
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }
}
