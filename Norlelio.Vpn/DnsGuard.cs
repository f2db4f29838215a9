using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using Norlelio.Core;

namespace Norlelio.Vpn;

/// <summary>
/// Only Deactivated ends the guard loop. Refusals and missing forced addresses are paced by
/// separate budgets while rising.
/// </summary>
internal enum DnsGuardOutcome
{
    // The block was raised.
    Activated,

    // The block was already active.
    AlreadyActive,

    // There were no forced addresses to block with.
    NoForcedAddresses,

    // The guard is deactivated.
    Deactivated,

    // The engine was not available.
    EngineUnavailable,

    // The filters were rejected.
    FiltersRejected,
}

public enum DnsGuardPurgeOutcome
{
    NothingToPurge,
    SkippedLiveTunnel,
    Cleaned,
    Failed,
}

/// <summary>What a leftover purge did, and how many of the guard's rules it took away.</summary>
public readonly record struct DnsGuardPurgeResult(DnsGuardPurgeOutcome Outcome, int RemovedFilters)
{
    public override string ToString() => $"{Outcome} removed={RemovedFilters}";
}

/// <summary>One Activate: the outcome, and nft's word when it refused.</summary>
internal readonly record struct DnsGuardResult(DnsGuardOutcome Outcome, string? Detail = null)
{
    public bool Success => Outcome is DnsGuardOutcome.Activated or DnsGuardOutcome.AlreadyActive;

    public override string ToString() => Detail is null ? $"{Outcome}" : $"{Outcome} {Detail}";
}

/// <summary>
/// The executor of the DNS guard: puts the rules <see cref="NftRules"/> plans into the
/// table it names, keeps them in line by handle, and takes them away. What to block is
/// decided by <see cref="DnsGuardPolicy"/>; nothing here decides.
///
/// <para>Cleared, the guard stays down — Activate answers Deactivated — until
/// AllowRise, so a loop still running after a stop ends instead of raising the block
/// again. All state sits behind one lock.</para>
/// </summary>
public sealed class DnsGuard
{
    /// <summary>
    /// Owner in every rule's key. Fixed, so a later run recognises the rules of an earlier one.
    /// </summary>
    private const uint Owner = 0;

    private readonly NftEngine _nft;
    private readonly Lock _gate = new();
    private bool _mayRise;
    /// <summary>Keys of the rules last put in place; null while nothing is.</summary>
    private HashSet<Guid>? _active;

    /// <param name="nft">Null takes the shared runner.</param>
    internal DnsGuard(NftEngine? nft)
    {
        _nft = nft ?? new NftEngine();
    }

    internal void AllowRise()
    {
        using var _ = _gate.EnterScope();
        _mayRise = true;
    }

    /// <summary>
    /// Blocks DNS (ports 53 and 853) to the foreign resolvers that are not the tunnel's own.
    /// Rules already in place stay; those no longer planned go by handle, the missing are
    /// added, in one nft transaction.
    /// </summary>
    internal DnsGuardResult Activate(IReadOnlyList<IPAddress> ownDns, IReadOnlyList<IPAddress> foreignDns)
    {
        using var _ = _gate.EnterScope();
        if (!_mayRise) return new(DnsGuardOutcome.Deactivated);
        // Without a server of its own to resolve through, a block would leave nothing working.
        if (!DnsGuardPolicy.HasServerDestination(ownDns)) return new(DnsGuardOutcome.NoForcedAddresses);

        var planned = NftRules.Plan(DnsGuardPolicy.BlockedDestinations(ownDns, foreignDns), Owner);
        var keys = planned.Select(r => r.Key).ToHashSet();
        if (_active is not null && _active.SetEquals(keys)) return new(DnsGuardOutcome.AlreadyActive);

        var table = ReadTable(_nft);
        if (!table.Ok) return Refused(table.Status, table.Detail);
        // A key found twice keeps its first rule; the repeat goes like an unplanned one.
        var kept = new HashSet<Guid>();
        var remove = table.Rules.Where(r => !keys.Contains(r.Key) || !kept.Add(r.Key)).Select(r => r.Handle).ToList();
        var add = planned.Where(r => !kept.Contains(r.Key)).ToList();

        var (ok, status, detail) = _nft.Apply(NftRules.BuildReplaceScript(remove, add, createTable: true));
        if (!ok) return Refused(status, detail);
        _active = keys;
        return new(DnsGuardOutcome.Activated);
    }

    /// <summary>
    /// Whether a rule put in place is gone from nft. A rule set that cannot be read proves
    /// nothing missing.
    /// </summary>
    internal bool IsGuardDrifted()
    {
        using var _ = _gate.EnterScope();
        if (_active is null) return false;
        var table = ReadTable(_nft);
        return table.Ok && DnsGuardPolicy.HasGuardDrifted(_active, [.. table.Rules.Select(r => r.Key)]);
    }

    /// <summary>The next Activate reconciles with nft instead of answering AlreadyActive.</summary>
    internal void InvalidateActive()
    {
        using var _ = _gate.EnterScope();
        _active = null;
    }

    /// <summary>Takes the block away with its table, and keeps the guard down until AllowRise.</summary>
    internal void Clear()
    {
        using var _ = _gate.EnterScope();
        _mayRise = false;
        _active = null;
        // Adding the table first lets the delete go through when there is none.
        _nft.Apply($"add table inet {NftRules.TableName}\ndelete table inet {NftRules.TableName}\n");
    }

    /// <summary>
    /// Removes the guard's table left behind by a run that did not clear it (a crash, a
    /// kill). Refused while the tunnel interface exists: the rules may be a live guard's.
    /// </summary>
    public static DnsGuardPurgeResult PurgeLeftovers()
    {
        if (TunnelExists()) return new(DnsGuardPurgeOutcome.SkippedLiveTunnel, 0);

        var nft = new NftEngine();
        var table = ReadTable(nft);
        if (!table.Ok) return new(DnsGuardPurgeOutcome.Failed, 0);
        if (!table.Present) return new(DnsGuardPurgeOutcome.NothingToPurge, 0);
        var (ok, _, _) = nft.Apply($"delete table inet {NftRules.TableName}\n");
        return ok ? new(DnsGuardPurgeOutcome.Cleaned, table.Rules.Count) : new(DnsGuardPurgeOutcome.Failed, 0);
    }

    private static DnsGuardResult Refused(int status, string detail) =>
        new(status == NftEngine.NotStarted ? DnsGuardOutcome.EngineUnavailable : DnsGuardOutcome.FiltersRejected, $"exit={status} {detail}");

    /// <summary>The same name TunnelAdapter looks for; it exists only while a tunnel does.</summary>
    private static bool TunnelExists() =>
        NetworkInterface.GetAllNetworkInterfaces().Any(n => string.Equals(n.Name, ServiceFiles.AdapterName, StringComparison.Ordinal));

    /// <summary>
    /// The guard's table as nft lists it: whether it is there, and the handle and key of
    /// each of its rules in the guard chain.
    /// </summary>
    private static (bool Ok, int Status, string Detail, bool Present, List<(uint Handle, Guid Key)> Rules) ReadTable(NftEngine nft)
    {
        var (ok, status, detail) = nft.ListRuleset();
        var present = false;
        List<(uint Handle, Guid Key)> rules = [];
        if (!ok) return (false, status, detail, present, rules);

        using var json = JsonDocument.Parse(detail);
        foreach (var item in json.RootElement.GetProperty("nftables").EnumerateArray())
        {
            if (item.TryGetProperty("table", out var table))
                present |= Ours(table, "name");
            else if (item.TryGetProperty("rule", out var rule) && Ours(rule, "table")
                     && rule.GetProperty("chain").GetString() == NftRules.ChainName
                     && rule.TryGetProperty("comment", out var comment) && KeyOf(comment.GetString()) is { } key)
                rules.Add((rule.GetProperty("handle").GetUInt32(), key));
        }
        return (true, status, detail, present, rules);
    }

    private static bool Ours(JsonElement element, string tableProperty) =>
        element.GetProperty("family").GetString() == "inet" && element.GetProperty(tableProperty).GetString() == NftRules.TableName;

    /// <summary>The key from a comment <see cref="NftRules.Comment"/> wrote; null for anyone else's.</summary>
    private static Guid? KeyOf(string? comment)
    {
        // The comment's text before the key, which is 32 hex digits.
        var prefix = NftRules.Comment(Guid.Empty)[..^32];
        return comment is not null && comment.StartsWith(prefix, StringComparison.Ordinal)
               && Guid.TryParseExact(comment[prefix.Length..], "N", out var key) ? key : null;
    }
}
