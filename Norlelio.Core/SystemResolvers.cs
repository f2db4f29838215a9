/*
 * Collects DNS server addresses from the network interfaces that are up and not loopback, then
 * passes them through Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>The DNS servers configured on the machine's active network interfaces.</summary>
public static class SystemResolvers
{
    public static IReadOnlyList<IPAddress> Current()
    {
        try
        {
            return Order(NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().DnsAddresses));
        }
        catch (Exception caught) when (caught is NetworkInformationException or PlatformNotSupportedException or NotImplementedException)
        {
            // If the interfaces cannot be read on this platform, an empty list comes back instead
            // of an exception.
            return [];
        }
    }

    public static IReadOnlyList<IPAddress> Order(IEnumerable<IPAddress> addresses)
    {
        var list = new List<IPAddress>();
        list.AddRange(
            addresses
                .Where(address => !address.IsIPv6SiteLocal)
                .Distinct()
                .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1));
        return list.AsReadOnly();
    }
}
