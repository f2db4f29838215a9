/*
 * Drives the lockdown the way the window and the service do, through files in a temporary config
 * folder. LockdownClient writes a request, the controller's Tick answers it, and the result is
 * checked in the stored state and in the nft ruleset. One test turns the lockdown on, restores it
 * from the stored state after its rules are removed, opens and closes the gap for traffic outside
 * the tunnel, and turns it off. The other shows a script that nft rejects being reported as not in
 * place.
 */
using System.Net;
using Norlelio.Vpn;

namespace Norlelio.Tests;

[Collection("nft")]
public sealed class LockdownTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norlelio-lockdown").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>The service's poll: ticks until the window has its answer.</summary>
    private static async Task<LockdownChange> Served(LockdownController lockdown, Task<LockdownChange> answer)
    {
        // Without Tick nothing answers the request, so the client's task would never finish; the
        // first tick runs before any wait.
        while (!answer.IsCompleted)
        {
            lockdown.Tick();
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }
        return await answer;
    }

    [Fact]
    public async Task WindowSwitchesLockdownOnAndOffThroughTheService()
    {
        Netns.Require();
        var ct = TestContext.Current.CancellationToken;
        var transport = ProcTransport.ForConfigFolder(_dir);
        var firewall = NftLockdownFirewall.ForThisProcess("NorlelioConnect");
        var lockdown = new LockdownController(transport, firewall, ["api.test"],
            (_, _) => Task.FromResult(new[] { IPAddress.Parse("203.0.113.7") }));
        lockdown.Start();
        var client = new LockdownClient(_dir);

        Assert.Equal(LockdownChange.Done, await Served(lockdown, client.SetAsync(true, ct)));
        Assert.Equal(["203.0.113.7"], LockdownFiles.ReadState(transport)!.ApiAddresses);
        var rules = Netns.Ruleset();
        Assert.Contains("table inet norlelio_lockdown", rules);
        // Counts occurrences: two drop-policy chains split the text into three pieces.
        Assert.Equal(2, rules.Split("policy drop;").Length - 1);
        Assert.Contains("oifname \"NorlelioConnect\" accept", rules);
        Assert.Contains("ip daddr 203.0.113.7 tcp dport 443 accept", rules);
        Assert.Contains("ip saddr 203.0.113.7 tcp sport 443 accept", rules);

        // A restarted service puts the stored setting back in force at once.
        Assert.Null(firewall.Remove());
        // The new controller has no API hosts, so the restored 443 rule can only come from the
        // stored state.
        new LockdownController(transport, firewall, []).Start();
        Assert.Contains("ip daddr 203.0.113.7 tcp dport 443 accept", Netns.Ruleset());

        // What lies outside the tunnel passes while it is up.
        lockdown.TunnelUp([(IPAddress.Any, 1)]);
        Assert.Contains("ip daddr 128.0.0.0", Netns.Ruleset());
        lockdown.TunnelDown();
        Assert.DoesNotContain("128.0.0.0", Netns.Ruleset());

        Assert.Equal(LockdownChange.Done, await Served(lockdown, client.SetAsync(false, ct)));
        Assert.DoesNotContain("norlelio_lockdown", Netns.Ruleset());
        // When off, the table is gone and the view reads as not enabled with its rules in place.
        Assert.Equal(new LockdownView(false, RulesInPlace: true), client.Read());
    }

    [Fact]
    public async Task RulesNftRefusesAreReportedAsNotInPlace()
    {
        Netns.Require();
        var transport = ProcTransport.ForConfigFolder(_dir);
        // A quote in the interface name breaks the script, and nft refuses all of it.
        var lockdown = new LockdownController(transport, NftLockdownFirewall.ForThisProcess("bad\"name"), []);
        lockdown.Start();

        var client = new LockdownClient(_dir);
        Assert.Equal(LockdownChange.RulesNotInPlace, await Served(lockdown, client.SetAsync(true, TestContext.Current.CancellationToken)));
        // The stored error carries nft's exit status. The request still reads as enabled but with
        // rules not in place, and no part of the table was applied.
        Assert.StartsWith("exit=1 ", LockdownFiles.ReadState(transport)!.RulesError);
        Assert.Equal(new LockdownView(true, RulesInPlace: false), client.Read());
        Assert.DoesNotContain("norlelio_lockdown", Netns.Ruleset());
    }
}
