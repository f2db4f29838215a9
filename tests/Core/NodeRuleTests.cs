/*
 * Checks, as plain unit tests, the rules for a node's bypass and masking states, the saved bypass
 * decision, the translation of server quota errors, the saved node choice and the reading of
 * access keys. Each test builds nodes and account states by hand, passes them straight to the
 * static rule methods and compares the returned values. The only thing the tests share is the Auto
 * node.
 */
namespace Norlelio.Tests.Core;

public sealed class NodeRuleTests
{
    /// <summary>
    /// Builds a node whose name and location are both the given string and whose access key is "k-"
    /// plus that string, so nodes differ only by location and the two flags.
    /// </summary>
    private static VpnNode Node(string location, bool bypass = false, bool masking = false) =>
        new() { Name = location, Location = location, AccessKey = "k-" + location, Bypass = bypass, Masking = masking };

    /// <summary>
    /// The automatic choice; the rule methods treat a null node the same way, as the null-node
    /// asserts show.
    /// </summary>
    private static readonly VpnNode Auto = VpnNode.Auto("account-key");

    [Fact]
    public void BypassIsForcedByTheChosenNodeOrByEveryNodeUnderAuto()
    {
        VpnNode[] allForced = [Node("a", bypass: true), Node("b", bypass: true)];
        VpnNode[] mixed = [Node("a", bypass: true), Node("b")];

        // A concrete node decides by its own flag; the list is ignored.
        Assert.Equal(BypassState.ForcedOn, BypassRule.Resolve(mixed[0], []));
        // Node b has no bypass flag, so even an all-forced list leaves it Free.
        Assert.Equal(BypassState.Free, BypassRule.Resolve(mixed[1], allForced));

        // Under Auto the list decides: ForcedOn only when the list is non-empty and every node has
        // the flag, so one plain node in mixed makes it Free.
        Assert.Equal(BypassState.ForcedOn, BypassRule.Resolve(Auto, allForced));
        Assert.True(BypassRule.IsForced(null, allForced));
        Assert.Equal(BypassState.Free, BypassRule.Resolve(Auto, mixed));
        // An empty or missing list never forces, although AllForced of an empty list is true.
        Assert.Equal(BypassState.Free, BypassRule.Resolve(Auto, []));
        Assert.Equal(BypassState.Free, BypassRule.Resolve(null, null));

        // True only for Auto or null with a list where some but not all nodes force bypass; an
        // all-forced list, a concrete node and an empty list all give false.
        Assert.True(BypassRule.AutoPartialForced(Auto, mixed));
        Assert.True(BypassRule.AutoPartialForced(null, mixed));
        Assert.False(BypassRule.AutoPartialForced(Auto, allForced));
        Assert.False(BypassRule.AutoPartialForced(mixed[1], mixed));
        Assert.False(BypassRule.AutoPartialForced(Auto, []));
    }

    [Fact]
    public void BypassDecisionForcedIsOnAndLockedElseSavedChoiceDefaultingOn()
    {
        // FromServer(forced, saved): a forced server turns bypass on and locks it whatever was
        // saved; otherwise the saved choice is used and null falls back to on, so (false, null) is
        // on and (false, false) is off.
        Assert.Equal(new BypassDecision(BypassState.ForcedOn, true), BypassDecision.FromServer(true, false));
        Assert.False(BypassDecision.FromServer(true, false).CanToggle);
        Assert.Equal(new BypassDecision(BypassState.Free, true), BypassDecision.FromServer(false, null));
        Assert.Equal(new BypassDecision(BypassState.Free, false), BypassDecision.FromServer(false, false));
        Assert.True(BypassDecision.FromServer(false, false).CanToggle);

        // EngineSplitFor is false whenever the server forces bypass; otherwise it follows the
        // saved choice, defaulting to true.
        Assert.False(BypassDecision.EngineSplitFor(true, true));
        Assert.True(BypassDecision.EngineSplitFor(false, null));
        Assert.False(BypassDecision.EngineSplitFor(false, false));
    }

    [Fact]
    public void MaskingFollowsSessionThenNodeThenEveryNodeUnderAuto()
    {
        var account = new AccountState
        {
            Status = SubscriptionStatus.Active, Nodes = [Node("a", masking: true), Node("b", masking: true)]
        };

        // A state reported by the session wins over any guess.
        Assert.Equal(MaskingState.ForcedOff, MaskingRule.Resolve(MaskingState.ForcedOff, Node("a", masking: true), account));
        // With the session Unknown, a concrete node decides by its own flag and needs no account,
        // so a null account is accepted.
        Assert.Equal(MaskingState.ForcedOn, MaskingRule.Resolve(MaskingState.Unknown, Node("a", masking: true), null));
        // Node c masks nothing, and the account's all-masked list does not change that for a
        // concrete node.
        Assert.Equal(MaskingState.Free, MaskingRule.Resolve(MaskingState.Unknown, Node("c"), account));

        // Auto and null read the account's nodes: ForcedOn only while every node masks. Nodes is
        // settable, so the same account is reused for the mixed and empty cases.
        Assert.Equal(MaskingState.ForcedOn, MaskingRule.Resolve(MaskingState.Unknown, Auto, account));
        Assert.Equal(MaskingState.ForcedOn, MaskingRule.Resolve(MaskingState.Unknown, null, account));
        account.Nodes = [Node("a", masking: true), Node("b")];
        Assert.Equal(MaskingState.Free, MaskingRule.Resolve(MaskingState.Unknown, Auto, account));
        account.Nodes = [];
        Assert.Equal(MaskingState.Free, MaskingRule.Resolve(MaskingState.Unknown, Auto, account));
        Assert.Equal(MaskingState.Free, MaskingRule.Resolve(MaskingState.Unknown, Auto, null));
    }

    [Fact]
    public void NodeErrorsTranslateQuotaMarkersOnly()
    {
        // The expected daily text is built from the same quota and reset time, with the reset
        // shown in local time as HH:mm, so the check holds in any time zone; 1L << 30 is
        // 1073741824 bytes, formatted by Bytes.Format.
        var resets = new DateTimeOffset(2030, 1, 2, 3, 4, 0, TimeSpan.Zero);
        var free = new AccountState
        {
            Status = SubscriptionStatus.Active, Access = AccessLevel.Free, TrialQuota = 1L << 30, TrialResetsAt = resets
        };
        var paid = new AccountState { Status = SubscriptionStatus.Active, Access = AccessLevel.Paid };
        var daily = $"Трафик на сегодня закончился ({Bytes.Format(1L << 30)} в сутки). " +
                    $"Обновится в {resets.ToLocalTime():HH\\:mm}";

        // Whitespace-only input becomes an empty string, and text with no quota marker comes back
        // unchanged.
        Assert.Equal(string.Empty, NodeErrors.Translate("  ", paid));
        Assert.Equal("Session closed", NodeErrors.Translate("Session closed", paid));

        // The marker is found inside longer text and in any letter case. A free account with a
        // quota gets the long form with the amount and the reset time, while a paid or null
        // account gets the short form.
        Assert.Equal(daily, NodeErrors.Translate("server: DAILY TRAFFIC QUOTA reached", free));
        Assert.Equal("Трафик на сегодня закончился", NodeErrors.Translate("Daily traffic quota", paid));
        Assert.Equal("Трафик на сегодня закончился", NodeErrors.Translate("Daily traffic quota", null!));

        // The account-wide quota is the daily one for free access.
        Assert.Equal("Трафик по учётной записи исчерпан", NodeErrors.Translate("All traffic quota used", paid));
        Assert.Equal(daily, NodeErrors.Translate("All traffic quota used", free));
        // With both markers the daily message wins.
        Assert.Equal("Трафик на сегодня закончился",
            NodeErrors.Translate("All traffic quota; Daily traffic quota", paid));
    }

    [Fact]
    public void SavedNodeChoice_ClearedWithNullOrBlank_ReadsAsAuto()
    {
        // Each run writes into a fresh temporary directory, so no choice from an earlier run can
        // be read back.
        var choice = new FileNodeChoice(Path.Combine(Directory.CreateTempSubdirectory("norlelio-node-").FullName, "node.txt"));
        choice.Write("DE");
        Assert.Equal("DE", choice.Read());
        // Null and a blank string both clear the stored choice, and Read then gives null.
        choice.Write(null);
        Assert.Null(choice.Read());
        choice.Write("DE");
        choice.Write("  ");
        Assert.Null(choice.Read());
    }

    [Fact]
    public async Task KeyFieldsOfTheWrongJsonType_ReadAsMissing()
    {
        static string Key(string json) => "vh://" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));

        Assert.Equal(["192.0.2.1:443"], NodeProbe.EndpointsOf(Key("""{"ser":{"ep":["192.0.2.1:443"],"hname":"node"}}""")));
        // Each body has a field of the wrong type: a root array, ser as a string, or ep holding a
        // number. Each must read as if the endpoints were absent, and probing such a key must give
        // null.
        foreach (var json in new[] { "[1]", """{"ser":"node"}""", """{"ser":{"ep":[443],"hname":"node"}}""" })
        {
            Assert.Empty(NodeProbe.EndpointsOf(Key(json)));
            Assert.Null(await NodeProbe.MeasureAsync(Key(json)));
        }
        Assert.Null(NodeProbe.HostNameOf(Key("""{"ser":"node"}""")));
    }
}
