/*
 * Builds an ordered list of Windows Filtering Platform filter descriptions that lock traffic down
 * to a set of allowed paths, and holds helpers for the YouTube filter's DNS and certificate
 * checks. Build runs once per address family, IPv4 first. Each pass adds permit filters for
 * loopback, the tunnel interface, the app, local networks, DHCP, API endpoints and outside ranges,
 * then one unconditioned block filter. The whole list is then repeated as inbound copies. The
 * YouTube helpers only compare DNS server lists and certificate subject text against fixed values.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Norlelio.Core;

public abstract record WfpLockdownCondition
{
    public sealed record Loopback : WfpLockdownCondition;
    public sealed record Interface(ulong Luid) : WfpLockdownCondition;
    public sealed record App : WfpLockdownCondition;
    public sealed record RemoteRange(AddressRange Range) : WfpLockdownCondition;
    public sealed record RemotePort(ushort Port) : WfpLockdownCondition;
    public sealed record LocalPort(ushort Port) : WfpLockdownCondition;
    public sealed record Protocol(byte Number) : WfpLockdownCondition;
}

/// <summary>
/// The block filter is the only one Build creates with an empty Conditions list. Every Permit call
/// gives Inbound false, Permit true and PermitWeight.
/// </summary>
public sealed record WfpLockdownFilter(string Name, bool V6, bool Inbound, bool Permit,
    byte Weight, IReadOnlyList<WfpLockdownCondition> Conditions);

public static class WfpLockdownPlan
{
    public const string ObjectName = "norlelio-lockdown";
    /// <summary>
    /// PermitWeight sits above BlockWeight so the permit filters outrank the catch-all block in
    /// WFP's weight ordering.
    /// </summary>
    public const byte PermitWeight = 10;
    public const byte BlockWeight = 0;
    /// <summary>
    /// Caps the outside ranges per filter. For example, 1200 ranges of one family become three
    /// filters of 500, 500 and 200 ranges, and no ranges give no outside filter.
    /// </summary>
    public const int RangesPerFilter = 500;

    private const byte Tcp = 6;
    private const byte Udp = 17;

    public static IReadOnlyList<WfpLockdownFilter> Build(IReadOnlyList<AddressRange> outside,
        IReadOnlyList<IPAddress> api, ulong? tunnelLuid)
    {
        ArgumentNullException.ThrowIfNull(outside);
        ArgumentNullException.ThrowIfNull(api);

        var filters = new List<WfpLockdownFilter>();
        foreach (var v6 in new[] { false, true })
        {
            var family = v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;

            Permit(filters, "loopback", v6,
                [new WfpLockdownCondition.Loopback()]);
            // A tunnel permit is added only when a LUID is supplied.
            if (tunnelLuid is { } luid)
                Permit(filters, "tunnel", v6,
                    [new WfpLockdownCondition.Interface(luid)]);
            Permit(filters, "app", v6,
                [new WfpLockdownCondition.App()]);
            Permit(filters, "local", v6,
                [.. (v6 ? LockdownPolicy.LocalNetworksV6 : LockdownPolicy.LocalNetworksV4)
                    .Select(n => Range(IPNetwork.Parse(n)))]);
            Permit(filters, "dhcp", v6,
            [
                new WfpLockdownCondition.Protocol(Udp),
                new WfpLockdownCondition.LocalPort((ushort)(v6 ? 546 : 68)),
                new WfpLockdownCondition.RemotePort((ushort)(v6 ? 547 : 67))
            ]);
            // The list pattern requires at least one API address of this family. Without one, no
            // api filter is added, so it never holds only the protocol and port conditions.
            if (api.Where(a => a.AddressFamily == family).ToList() is { } sameApi and [_, ..])
                Permit(filters, "api", v6,
                [
                    new WfpLockdownCondition.Protocol(Tcp),
                    new WfpLockdownCondition.RemotePort(LockdownPolicy.ApiPort),
                    .. sameApi.Select(a => new WfpLockdownCondition.RemoteRange(new AddressRange(a, a)))
                ]);
            foreach (var chunk in outside.Where(r => r.First.AddressFamily == family)
                         .Chunk(RangesPerFilter))
                Permit(filters, "outside", v6,
                    [.. chunk.Select(r => new WfpLockdownCondition.RemoteRange(r))]);

            // The block filter is added last in each family's pass, after all of that family's
            // permits.
            filters.Add(new($"{ObjectName}-block", v6, false, false, BlockWeight, []));
        }

        var both = new List<WfpLockdownFilter>();
        both.AddRange(filters);
        // Appends inbound copies after all outbound filters, doubling the count. Each copy keeps
        // the same name as its outbound twin.
        both.AddRange(filters.Select(f => f with { Inbound = true }));
        return both;
    }

    private static void Permit(List<WfpLockdownFilter> filters, string role, bool v6,
        IReadOnlyList<WfpLockdownCondition> conditions)
        => filters.Add(new($"{ObjectName}-{role}", v6, Inbound: false, Permit: true,
            PermitWeight, conditions));

    private static WfpLockdownCondition.RemoteRange Range(IPNetwork network)
        => new(new(network.BaseAddress, LastAddress(network)));

    private static IPAddress LastAddress(IPNetwork network)
    {
        var bytes = network.BaseAddress.GetAddressBytes();
        var host = bytes.Length * 8 - network.PrefixLength;

        for (var i = bytes.Length - 1; i >= 0 && host > 0; i--)
        {
            var bits = Math.Min(8, host);
            bytes[i] |= (byte)((1 << bits) - 1);
            host -= bits;
        }

        return new(bytes);
    }
}

public static class YoutubeFilter
{
    public static readonly IPAddress ForkDns = IPAddress.Parse("198.18.0.53");
    public static readonly IPAddress AppForkDns = IPAddress.Parse("198.18.0.55");
    public static readonly IPAddress ProxyAddress = IPAddress.Parse("198.18.0.54");

    public const string TrustOrganization = "Norlelio Connect YouTube Filter";
    public const string WebHost = "www.youtube.com";
    public const string IosProfileUrl = "https://downloads.example/ios/norlelio-youtube-filter.mobileconfig";

    public static bool UsesFork(IReadOnlyList<IPAddress>? dnsServers)
        => UsesFork(dnsServers, ForkDns);

    /// <summary>
    /// Returns true only for a list with exactly one server equal to fork. A null list or several
    /// servers give false.
    /// </summary>
    public static bool UsesFork(IReadOnlyList<IPAddress>? dnsServers, IPAddress fork)
        => dnsServers is { Count: 1 } && dnsServers[0].Equals(fork);

    public static bool MayUseFork(bool wanted, bool rootTrusted) => wanted && rootTrusted;

    /// <summary>
    /// Matches the organization component as a case-insensitive substring anywhere in the subject
    /// text.
    /// </summary>
    public static bool IsTrustSubject(string subject)
        => subject.Contains($"O={TrustOrganization}", StringComparison.OrdinalIgnoreCase);
}
