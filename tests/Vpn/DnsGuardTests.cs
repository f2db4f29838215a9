/*
 * Exercises the DNS guard and the tunnel loop guard directly against nft inside the test
 * namespace, reading the live ruleset back as text. A guard rises only after AllowRise and
 * reconciles its reject rules by handle on each activation. Clear removes the guard's table and
 * makes the guard refuse to rise again. PurgeLeftovers removes guard tables left behind, but keeps
 * them while the tunnel device exists.
 */
using System.Net;
using System.Text.RegularExpressions;
using Norlelio.Vpn;

namespace Norlelio.Tests;

[Collection("nft")]
public sealed class DnsGuardTests
{
    private static readonly IPAddress Own = IPAddress.Parse("10.9.0.1");
    private static readonly IPAddress Foreign = IPAddress.Parse("192.0.2.53");
    private static readonly IPAddress Other = IPAddress.Parse("192.0.2.54");

    /// <summary>
    /// Counts whole-word matches of reject in the ruleset, so each reject rule counts once.
    /// </summary>
    private static int Rejects() => Regex.Count(Netns.Ruleset(), @"\breject\b");

    [Fact]
    public void GuardBlocksForeignResolversKeepsInLineAndClears()
    {
        Netns.Require();
        var guard = new DnsGuard(null);
        // Before AllowRise, Activate refuses with Deactivated; after it, an empty list of the
        // session's resolvers gives NoForcedAddresses.
        Assert.Equal(DnsGuardOutcome.Deactivated, guard.Activate([Own], [Foreign]).Outcome);
        guard.AllowRise();
        Assert.Equal(DnsGuardOutcome.NoForcedAddresses, guard.Activate([], [Foreign]).Outcome);

        // The session's own resolver gets no reject even when it is also listed among the system's
        // resolvers. Each other resolver gets two rejects, for ports 53 and 853, each covering TCP
        // and UDP.
        Assert.Equal(DnsGuardOutcome.Activated, guard.Activate([Own], [Own, Foreign]).Outcome);
        var rules = Netns.Ruleset();
        Assert.Contains("ip daddr 192.0.2.53 meta l4proto { tcp, udp } th dport 53 reject", rules);
        Assert.Contains("ip daddr 192.0.2.53 meta l4proto { tcp, udp } th dport 853 reject", rules);
        Assert.DoesNotContain("10.9.0.1", rules);
        Assert.Equal(DnsGuardOutcome.AlreadyActive, guard.Activate([Own], [Foreign]).Outcome);

        // Reconciled by handle: kept rules are not doubled, unplanned ones go.
        guard.InvalidateActive();
        Assert.Equal(DnsGuardOutcome.Activated, guard.Activate([Own], [Foreign]).Outcome);
        Assert.Equal(2, Rejects());
        // Moving to another resolver replaces its pair of rules, so the count stays at 2.
        Assert.Equal(DnsGuardOutcome.Activated, guard.Activate([Own], [Other]).Outcome);
        Assert.Equal(2, Rejects());
        Assert.DoesNotContain("192.0.2.53", Netns.Ruleset());

        Assert.False(guard.IsGuardDrifted());
        // Flushing the guard's chain from outside the guard is the drift that IsGuardDrifted
        // reports.
        Netns.Run("nft", "flush", "chain", "inet", "norlelio_dns_guard", "guard");
        Assert.True(guard.IsGuardDrifted());

        guard.Clear();
        Assert.DoesNotContain("norlelio_dns_guard", Netns.Ruleset());
        Assert.Equal(DnsGuardOutcome.Deactivated, guard.Activate([Own], [Foreign]).Outcome);
    }

    [Fact]
    public void PurgeRemovesLeftoversUnlessTheTunnelExists()
    {
        Netns.Require();
        var leftover = new DnsGuard(null);
        leftover.AllowRise();
        Assert.True(leftover.Activate([Own], [Foreign]).Success);

        // A tun device with the tunnel's name counts as a live tunnel. The finally block deletes
        // it even if an assert fails, so the purge below and later tests do not see it.
        Netns.Run("ip", "tuntap", "add", "dev", "NorlelioConnect", "mode", "tun");
        try
        {
            Assert.Equal(DnsGuardPurgeOutcome.SkippedLiveTunnel, DnsGuard.PurgeLeftovers().Outcome);
            Assert.Contains("norlelio_dns_guard", Netns.Ruleset());
        }
        finally
        {
            Netns.Run("ip", "tuntap", "del", "dev", "NorlelioConnect", "mode", "tun");
        }

        // The 2 is the pair of rules the leftover guard made for its one foreign resolver.
        Assert.Equal(new DnsGuardPurgeResult(DnsGuardPurgeOutcome.Cleaned, 2), DnsGuard.PurgeLeftovers());
        Assert.DoesNotContain("norlelio_dns_guard", Netns.Ruleset());
        Assert.Equal(DnsGuardPurgeOutcome.NothingToPurge, DnsGuard.PurgeLeftovers().Outcome);
    }

    [Fact]
    public void LoopGuardInstallsOneRuleAndRemoves()
    {
        Netns.Require();
        // Install returns null on success, and a second call adds nothing, as the single match of
        // the rule's name shows.
        Assert.Null(TunnelLoopGuard.Install());
        Assert.Null(TunnelLoopGuard.Install());
        var rules = Netns.Ruleset();
        Assert.Single(Regex.Matches(rules, "norlelio-loop-guard"));
        Assert.Matches("oifname \"NorlelioConnect\" ip daddr \\{ [^}]*192.168.0.0/16[^}]* \\} tcp dport != 53 reject with tcp reset", rules);

        TunnelLoopGuard.Remove();
        Assert.DoesNotContain("norlelio_loop_guard", Netns.Ruleset());
    }
}
