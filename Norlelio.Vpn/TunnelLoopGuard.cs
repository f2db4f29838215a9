namespace Norlelio.Vpn;

/// Keeps tunnel traffic from being looped back into the tunnel it already
/// travels through.
///
/// Under split tunnel the usual loop is the VPN's own server address: the
/// control connection to it must leave the host, but routed inside the tunnel
/// it tries to encapsulate itself and the link stops answering. Those subnets
/// are taken out of the tunnel and given to the physical gateway.
///
/// Host routes alone are not enough: an address answers even with its route
/// missing, either through a leftover global address or through a cloned
/// subnet route the kernel keeps for the peer. The server has been seen
/// inside exactly that leftover /64, so the kernel still treats it as
/// interface-direct and ARPs for it on the tunnel even with a /128 host
/// route covering it being installed. Only the output drop works against
/// both paths.
/// The match is the adapter, not a packet mark — a socket mark ties to the
/// connection, so a rebuilt socket would route itself back into the loop.
///
/// The drop has to go to the device, where routing has already happened, not
/// onto the inet/forward hook: WireGuard strips a TUN packet's mark before
/// forwarding, so a rule matching a fwmark there never sees the packets it is
/// meant to stop. DNS is exempt — whether it itself leaves through the
/// gateway is another rule's decision, not this guard's. Every other TCP connection
/// bound to a private peer is cut off: on a local network that traffic belongs
/// to the network and must never travel the encrypted path.
public static class TunnelLoopGuard
{
    /// nft table; its name says what is in it.
    public const string TableName = "norlelio_loop_guard";

    const string ChainName = "out";
    const string PrivateNetworks = "10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16, 169.254.0.0/16";
    /// <summary>
    /// The exemption covers TCP to port 53. UDP is never matched by the rule at all.
    /// </summary>
    const int DnsPort = 53;

    /// <summary>
    /// "add table" succeeds on an existing table and the flush empties it, so any number of loads
    /// leaves one chain with one rule. Priority -20 places this chain before output chains at the
    /// default 0. With policy accept, only this rule rejects anything.
    /// </summary>
    internal static string BuildScript(string adapterName) =>
        // Replace, never append, and the reject is inside the same
        // transaction: add the table and flush it empty first — a second
        // load on a running system must invalidate the table's rule-set
        // generation and take an active rule set down with it, which is
        // the freeze we will not reproduce. The rule drops with a local
        // send error rather than discarding silently: a silently dropped
        // packet forces TCP into a retransmit spiral until connect()
        // times out, which is how an exit check spent its whole budget.
        $"add table inet {TableName}\n" +
        $"flush table inet {TableName}\n" +
        $"add chain inet {TableName} {ChainName} " +
        $"{{ type filter hook output priority -20; policy accept; }}\n" +
        $"add rule inet {TableName} {ChainName} oifname \"{adapterName}\" " +
        $"ip daddr {{ {PrivateNetworks} }} tcp dport != {DnsPort} " +
        $"reject with tcp reset comment \"norlelio-loop-guard\"\n";

    /// Returns null on success, else the operator interpretation.
    public static string? Install()
    {
        // This name must equal the AdapterName VpnController gives the engine and TunnelAdapter's
        // match. Otherwise the rule matches no packets.
        var (ok, status, detail) = new NftEngine().Apply(BuildScript(ServiceFiles.AdapterName));
        return ok ? null : $"exit={status} {detail}";
    }

    /// Removal is the whole table, never an individual rule.
    public static void Remove() =>
        // Direct, not through CommandRunner: that class reads production
        // removal policy from disk, which would make this teardown
        // untestable and introduce a second copy of the nft truth.
        new NftEngine().Apply($"delete table inet {TableName}\n");
}
