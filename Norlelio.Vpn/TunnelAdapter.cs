using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Norlelio.Vpn;

/// DNS servers of the Norlelio TUN adapter, read from the kernel, with no
/// CoreDeviceProxy involved.
internal static class TunnelAdapter
{
    /// Test-only override — <see cref="Query"/> goes to the derivation.
    internal static Func<Info>? QueryOverride { get; set; }

    /// <summary>
    /// Returns the first up adapter named exactly NorlelioConnect that has non-loopback DNS, or
    /// null when none does. An up tunnel with no DNS also yields null.
    /// </summary>
    public static Info? Query()
    {
        // The override replaces the whole read, so no interfaces are enumerated and resolvectl is
        // not run.
        if (QueryOverride != null) return QueryOverride();

        foreach (var ni in SafeEnumerate())
        {
            // The name match is ordinal and case-sensitive, unlike the resolvectl link match,
            // which ignores case.
            if (!IsUp(ni) || !IsTunnel(ni.Name)) continue;
            // Not-yet-routable addresses are cleaned out first: anything
            // that has to live underneath gets looped through itself.
            // .NET on Linux gives every link resolv.conf's servers; those the other links share
            // are the system's, not the tunnel's own.
            IReadOnlyList<IPAddress> dns = RealDns(ReadDns(ni)).Except(QueryNonTunnelDns()).ToList();
            // A TUN link does not always carry per-link DNS in its settings
            // (Arch's TUN does not). The OS merges every link's DNS
            // (systemd-resolved), so anything the kernel cannot show is
            // asked of it — without that the tunnel's own servers are
            // never found and the restore on disconnect finds nothing.
            if (dns.Count == 0) dns = RealDns(ReadResolvectlDns(ni.Name));
            // No DNS on the tunnel link — nothing to derive. Going on to
            // another interface's servers here is how DNS has been sent
            // into a split-tunnel exclusion path before.
            if (dns.Count == 0) continue;
            return new Info(dns);
        }
        return null;
    }

    /// Like <see cref="Query"/> but for the side of the split: every address
    /// the non-tunnel adapters resolve with — physical NICs, the LAN, any
    /// bypass exit, container bridges. Anything deliberately outside the
    /// split must keep reaching through one of these.
    public static IReadOnlyList<IPAddress> QueryNonTunnelDns()
    {
        // resolvectl runs once per call, before the loop, even when every link carries kernel DNS.
        var merged = ReadResolvectlAll();
        var dns = new List<IPAddress>();
        // Duplicates across links are kept in enumeration order, so a server shared by two NICs
        // appears twice.
        foreach (var ni in SafeEnumerate())
        {
            if (!IsUp(ni)) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (IsTunnel(ni.Name)) continue;
            IReadOnlyList<IPAddress> link = RealDns(ReadDns(ni));
            if (link.Count == 0)
                // systemd-resolved's merged answer is taken only for the
                // same link from its own table.
                foreach (var (linkName, servers) in merged)
                    if (string.Equals(linkName, ni.Name, StringComparison.OrdinalIgnoreCase)) link = RealDns(servers);
            dns.AddRange(link);
        }
        return dns;
    }

    internal static List<IPAddress> RealDns(IReadOnlyList<IPAddress> dns)
    {
        var real = new List<IPAddress>(dns.Count);
        foreach (var ip in dns)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 127) continue;
            if (ip.Equals(IPAddress.IPv6Loopback)) continue;
            real.Add(ip);
        }
        return real;
    }

    private static bool IsUp(NetworkInterface ni) =>
        ni.OperationalStatus == OperationalStatus.Up;

    private static bool IsTunnel(string name) =>
        string.Equals(name, ServiceFiles.AdapterName, StringComparison.Ordinal);

    private static IReadOnlyList<IPAddress> ReadDns(NetworkInterface ni)
    {
        // Copied into a list, so later changes on the interface do not reach the caller.
        try { return [.. ni.GetIPProperties().DnsAddresses]; }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        {
            // The kernel can refuse a read; derivation finds none on that
            // interface rather than failing the whole query.
            return [];
        }
    }

    private static IEnumerable<NetworkInterface> SafeEnumerate()
    {
        try { return NetworkInterface.GetAllNetworkInterfaces(); }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        {
            // The kernel read can be refused; derivation finds nothing
            // rather than failing the whole query.
            return [];
        }
    }

    /// The DNS servers resolvectl credits to a link, for a TUN whose
    /// kernel settings carry none.
    private static IReadOnlyList<IPAddress> ReadResolvectlDns(string link)
    {
        foreach (var entry in ReadResolvectlAll())
            if (string.Equals(entry.Link, link, StringComparison.OrdinalIgnoreCase)) return entry.Servers;
        return [];
    }

    private static List<(string Link, IReadOnlyList<IPAddress> Servers)> ReadResolvectlAll()
    {
        try
        {
            // "dns" with no link lists every link, aliases included; "Global"
            // is skipped: it is not an interface.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "resolvectl",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "dns" }
            });
            if (process == null) return [];
            // ReadToEnd returns only once resolvectl closes its output, so the 2000 ms bound
            // covers the exit after that.
            var stdout = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(2000))
            {
                // The read is bounded; a stuck resolvectl is not left
                // behind.
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            }
            // Output that was read before a timeout is still parsed.
            return ParseResolvectlDns(stdout);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Win32Exception includes resolvectl not being found. Callers then see no resolved DNS
            // at all.
            return [];
        }
    }

    /// "Link 3 (norlelio0): fd9e:2dcf:ac22::1" → per link, its DNS servers.
    public static List<(string Link, IReadOnlyList<IPAddress> Servers)> ParseResolvectlDns(string output)
    {
        ArgumentNullException.ThrowIfNull(output);
        var result = new List<(string, IReadOnlyList<IPAddress>)>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped.
            if (colon <= 0) continue;
            // Only the first colon splits, so IPv6 servers after it stay whole. Example: "Link 3
            // (norlelio0): fd9e:2dcf:ac22::1" gives link "norlelio0" with one server.
            var name = line[..colon];
            var open = name.IndexOf('(');
            var close = name.IndexOf(')');
            // A name without a parenthesised link, such as "Global", is skipped.
            if (open < 0 || close < open) continue;
            var servers = new List<IPAddress>();
            foreach (var token in line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (IPAddress.TryParse(token, out var ip)) servers.Add(ip);
            // A link whose tokens hold no address is left out rather than listed empty.
            if (servers.Count > 0) result.Add((name[(open + 1)..close], servers));
        }
        return result;
    }

    /// One read of the kernel's view of the tunnel adapter.
    public sealed record Info(IReadOnlyList<IPAddress> DnsServers);
}
