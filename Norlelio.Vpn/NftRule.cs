using System.Net;
using Norlelio.Core;

namespace Norlelio.Vpn;

// One nft rule the guard keeps: the blocked destination it bans and the port
// this particular rule guards. Value equality lets the reconcile diff current
// vs planned.
internal readonly record struct NftRule(Guid Key, IPAddress Address, byte PrefixLength, ushort Port);

// Pure planning + rendering for the egress guard's nf_tables table. It names
// *desired* state only -- which blocked destinations get a reject on which
// ports -- and renders it as batched `nft -f -` text. Nothing here runs nft or
// touches the file system.
//
// Design:
//   * one table `inet norlelio_dns_guard`, one chain `guard` on the output hook
//     with policy accept -- pass all egress except the listed destinations;
//   * one reject rule per (blocked destination, port), matching both UDP and
//     TCP on that destination port;
//   * a `reject` rather than a silent drop, so a blocked lookup or handshake
//     fails fast instead of looking like a slow resolver.
//
// Every rule carries a `comment` with a stable key derived from its role,
// chain, port, destination and owner, so owned rules can be recognised across
// process restarts even if nft renumbers handles; the reconcile removes rules
// by handle instead of deleting the whole table.
internal static class NftRules
{
    /// <summary>
    /// TableName and ChainName appear in every rendered line, and the reconcile deletes by handle
    /// inside this chain, so renaming either leaves rules made under the old names outside its
    /// reach.
    /// </summary>
    public const string TableName = "norlelio_dns_guard";
    public const string ChainName = "guard";

    // Fixed chain key that every rule's stable key is derived from.
    public static readonly Guid ChainGuid =
        Guid.Parse("6d2f1a44-0000-4000-8000-4b75706f6c6e");

    // Priority of the guard chain on the output hook.
    public const int HookPriority = -20;

    // Role name carried in every rule's key and comment.
    public const string BlockRole = "block";

    // Deterministic stable-handle key for one blocked (destination, port).
    // Stable across restarts so a later run derives the same key as whoever
    // wrote the rule -- never a fresh Guid.NewGuid().
    public static Guid FilterKey(IPAddress address, byte prefixLength, ushort port, uint owner) =>
        DnsGuardPolicy.FilterKey(BlockRole, ChainGuid, port, DnsGuardPolicy.DestinationText(new DnsGuardPolicy.DnsMatch(address, prefixLength)), owner);

    // Per-rule comment carrying the block role AND the owned key.
    public static string Comment(Guid key) =>
        $"norlelio-dns-{BlockRole} key={key:N}";

    // One reject rule per (blocked destination, port), each with its own
    // stable key.
    public static List<NftRule> Plan(IReadOnlyList<DnsGuardPolicy.DnsMatch> blocked, uint owner)
    {
        ArgumentNullException.ThrowIfNull(blocked);

        // Capacity is exact: every blocked entry gets one rule per port. An empty list plans no
        // rules.
        var rules = new List<NftRule>(blocked.Count * DnsGuardPolicy.BlockedPorts.Length);
        // Output order is blocked order, then port order. A duplicate entry yields duplicate rules
        // with the same key.
        foreach (DnsGuardPolicy.DnsMatch match in blocked)
            foreach (ushort port in DnsGuardPolicy.BlockedPorts)
                rules.Add(new NftRule(
                    Key: FilterKey(match.Address, match.PrefixLength, port, owner),
                    Address: match.Address,
                    PrefixLength: match.PrefixLength,
                    Port: port));
        return rules;
    }

    // Renders the nft `ip`/`ip6` address matcher for a CIDR selector. An
    // exact host (prefix == family max) is spelled without the `/len` suffix.
    public static string AddressMatcher(IPAddress address, byte prefixLength)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Anything that is not IPv4 is treated as IPv6, so its host prefix is 128.
        byte maxPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? (byte)32 : (byte)128;

        string addr = address.ToString();
        // Only the scope id is dropped, so fe80::1%2 renders as fe80::1.
        int scope = addr.IndexOf('%');
        if (scope >= 0)
            addr = addr[..scope]; // link-local scope ids are not meaningful to nft/the kernel

        string suffix = prefixLength == maxPrefix ? string.Empty : $"/{prefixLength}";

        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? $"ip daddr {addr}{suffix}"
            : $"ip6 daddr {addr}{suffix}";
    }

    /// <summary>
    /// The doubled braces render as literal `{ udp, tcp }`, and `th dport` matches the destination
    /// port of either protocol. The comment is quoted because it contains spaces.
    /// </summary>
    public static string RuleLine(NftRule rule) =>
        $"add rule inet {TableName} {ChainName} " +
        $"{AddressMatcher(rule.Address, rule.PrefixLength)} " +
        $"meta l4proto {{ udp, tcp }} th dport {rule.Port} reject comment \"{Comment(rule.Key)}\"";

    // The whole reconcile as one batched `nft -f -` script: (if requested)
    // create the table plus its chain, then delete the removed rules by
    // handle, then add every planned rule. The table is never deleted here.
    public static string BuildReplaceScript(
        IReadOnlyList<uint> removeHandles,
        IReadOnlyList<NftRule> planned,
        bool createTable)
    {
        ArgumentNullException.ThrowIfNull(removeHandles);
        ArgumentNullException.ThrowIfNull(planned);

        // The 2 extra slots are for the optional table and chain lines.
        var lines = new List<string>(removeHandles.Count + planned.Count + 2);
        if (createTable)
        {
            // nft's `add` does not fail when the table or chain already exists, so asking for
            // creation again is harmless.
            lines.Add("add table inet " + TableName);
            lines.Add("add chain inet " + TableName + " " + ChainName +
                $" {{ type filter hook output priority {HookPriority}; policy accept; }}");
        }
        // Deletes come before adds in one `nft -f` batch, which nft applies as a single
        // transaction, so a failed line leaves the previous rule set in place.
        foreach (uint handle in removeHandles)
            lines.Add($"delete rule inet {TableName} {ChainName} handle {handle}");
        foreach (NftRule rule in planned)
            lines.Add(RuleLine(rule));
        // The script ends with a newline so that nft reads the last command as complete.
        return string.Join('\n', lines) + "\n";
    }
}
