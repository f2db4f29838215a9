using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Norlelio.Core;

namespace Norlelio.Vpn;

/// <summary>
/// The lockdown on nf_tables, the Linux twin of <see cref="WfpLockdownPlan"/>, in a table
/// of its own. Loopback, the tunnel, this process, local networks, DHCP, the API on
/// tcp/443 and the ranges outside the tunnel pass; everything else is dropped, in both
/// directions.
///
/// <para>nft cannot match a program, so this process is matched by the account it runs
/// as: the owner of the socket.</para>
/// </summary>
public sealed class NftLockdownFirewall : ILockdownFirewall
{
    public const string TableName = "norlelio_lockdown";

    private readonly NftEngine _nft = new();
    private readonly string _adapterName;
    private readonly uint _uid;

    private NftLockdownFirewall(string adapterName, uint uid)
    {
        _adapterName = adapterName;
        _uid = uid;
    }

    [DllImport("libc")]
    private static extern uint geteuid();

    /// <param name="adapterName">The tunnel interface, whose traffic passes.</param>
    public static ILockdownFirewall ForThisProcess(string adapterName) => new NftLockdownFirewall(adapterName, geteuid());

    public string? Apply(IReadOnlyList<AddressRange> outside, IReadOnlyList<IPAddress> api) =>
        Run(BuildScript(_adapterName, _uid, outside, api));

    /// <remarks>Adding the table first lets the delete go through when there is none.</remarks>
    public string? Remove() => Run($"add table inet {TableName}\ndelete table inet {TableName}\n");

    private string? Run(string script)
    {
        var (ok, status, detail) = _nft.Apply(script);
        return ok ? null : $"exit={status} {detail}";
    }

    /// <summary>
    /// The table is added and flushed in the same transaction as the new rules, so each
    /// apply replaces the last one whole. Both chains drop what no rule accepts.
    /// </summary>
    internal static string BuildScript(string adapterName, uint uid, IReadOnlyList<AddressRange> outside, IReadOnlyList<IPAddress> api)
    {
        ArgumentNullException.ThrowIfNull(outside);
        ArgumentNullException.ThrowIfNull(api);

        List<string> lines =
        [
            $"add table inet {TableName}",
            $"flush table inet {TableName}",
            $"add chain inet {TableName} out {{ type filter hook output priority 0; policy drop; }}",
            $"add chain inet {TableName} in {{ type filter hook input priority 0; policy drop; }}",
        ];
        // The same permits in both chains: outbound as written, inbound with the remote end
        // (address and port) and the local end swapped.
        foreach (var (chain, device, remote, localPort, remotePort) in new[]
                 {
                     ("out", "oifname", "daddr", "sport", "dport"),
                     ("in", "iifname", "saddr", "dport", "sport"),
                 })
        {
            void Permit(string match) => lines.Add($"add rule inet {TableName} {chain} {match} accept");

            Permit($"{device} \"lo\"");
            Permit($"{device} \"{adapterName}\"");
            Permit($"meta skuid {uid}");
            foreach (var v6 in new[] { false, true })
            {
                var ip = v6 ? "ip6" : "ip";
                var family = v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
                Permit($"{ip} {remote} {Set(v6 ? LockdownPolicy.LocalNetworksV6 : LockdownPolicy.LocalNetworksV4)}");
                // Client and server ports are 68 and 67 for DHCP, 546 and 547 for DHCPv6.
                Permit(v6 ? $"udp {localPort} 546 udp {remotePort} 547" : $"udp {localPort} 68 udp {remotePort} 67");
                // An empty set does not parse, so a family with no address gets no rule.
                if (api.Where(a => a.AddressFamily == family).Select(a => a.ToString()).ToList() is [_, ..] sameApi)
                    Permit($"{ip} {remote} {Set(sameApi)} tcp {remotePort} {LockdownPolicy.ApiPort}");
                if (outside.Where(r => r.First.AddressFamily == family).Select(r => r.ToString()).ToList() is [_, ..] sameOutside)
                    Permit($"{ip} {remote} {Set(sameOutside)}");
            }
        }
        // The script ends with a newline so that nft reads the last command as complete.
        return string.Join('\n', lines) + "\n";
    }

    private static string Set(IEnumerable<string> elements) => "{ " + string.Join(", ", elements) + " }";
}
