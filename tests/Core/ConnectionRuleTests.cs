/*
 * Tests the pure decision rules behind reconnecting: the backoff delay for each attempt, when the
 * offline banner shows and what it says, whether a lost VPN service is resumed and after how long,
 * and whether the DNS guard starts or stops with the tunnel phase. ConnectionRetry is the only
 * stateful rule. Its Fail, Dismiss and Succeed calls run in sequence, and each assertion depends
 * on the calls made before it. The other rules are static functions of their arguments, so each
 * case is a single call.
 */
using Norlelio.Core.L10n;

namespace Norlelio.Tests.Core;

public sealed class ConnectionRuleTests
{
    [Fact]
    public void RetryDelaysDoubleUpToTheCap()
    {
        // Attempt n waits 2^(n-1) seconds, capped at 60. Attempt 7 would wait 64 seconds and is
        // cut to 60.
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60],
            Enumerable.Range(1, 8).Select(a => RetryPolicy.Delay(a).TotalSeconds));
        // Even int.MaxValue attempts give the cap rather than an overflow. Attempts count from 1,
        // and zero throws.
        Assert.Equal(RetryPolicy.MaxDelay, RetryPolicy.Delay(int.MaxValue));
        Assert.Throws<ArgumentOutOfRangeException>(() => RetryPolicy.Delay(0));
    }

    [Fact]
    public void RetryBannerWaitsForSecondFailureAndHonoursDismissal()
    {
        var retry = new ConnectionRetry();
        // A dismissal while the link is fine is ignored.
        retry.Dismiss();
        Assert.False(retry.Dismissed);

        // The first failure returns the 1-second delay, and its banner is due only if the user
        // pressed Retry. The second failure returns 2 seconds and makes the banner due without a
        // press.
        Assert.Equal(TimeSpan.FromSeconds(1), retry.Fail());
        Assert.False(retry.BannerDue(pressed: false));
        Assert.True(retry.BannerDue(pressed: true));
        Assert.Equal(TimeSpan.FromSeconds(2), retry.Fail());
        Assert.True(retry.BannerDue(pressed: false));
        // With a network, the banner formats a number into its text: 2 here, after two failures
        // with a 2-second wait. Without a network it shows a fixed text, and Kind gives the
        // matching banner kind.
        Assert.Equal(L.Format("error.offline.retry", 2), retry.Banner(networkAvailable: true));
        Assert.Equal(L.Get("error.offline.nonet"), retry.Banner(networkAvailable: false));
        Assert.Equal(BannerKind.Reconnecting, ConnectionRetry.Kind(networkAvailable: true));
        Assert.Equal(BannerKind.NoNetwork, ConnectionRetry.Kind(networkAvailable: false));

        // Automatic failures keep a closed banner closed; only "Retry" reopens it.
        retry.Dismiss();
        // This third failure waits 4 seconds, and the banner stays hidden after the dismissal.
        retry.Fail();
        Assert.False(retry.BannerDue(pressed: false));
        // The fourth failure, pressed, waits 8 seconds: the press does not reset the doubling, it
        // only reopens the banner.
        Assert.Equal(TimeSpan.FromSeconds(8), retry.Fail(pressed: true));
        Assert.True(retry.BannerDue(pressed: false));

        // Success starts the next outage over.
        retry.Dismiss();
        // Succeed clears Failing and the failure count. The next Fail starts again at 1 second and
        // again needs a second failure before the banner is due, so the dismissal made just before
        // does not carry into the new outage.
        retry.Succeed();
        Assert.False(retry.Failing);
        Assert.Equal(TimeSpan.FromSeconds(1), retry.Fail());
        Assert.False(retry.BannerDue(pressed: false));
        retry.Fail();
        Assert.True(retry.BannerDue(pressed: false));
    }

    [Fact]
    public void ServiceLossResumesThreeTimesOnlyAfterADropFromUp()
    {
        // NextDelay matches errors by exception type name, so the names are taken from the types
        // with typeof. Its arguments are the error name, whether the tunnel dropped from up,
        // whether a stop was asked, and the attempt number.
        var unreachable = typeof(VpnServiceUnreachableException).Name;
        var stopping = typeof(ServiceStoppingException).Name;

        // Attempt 0, after a drop from up with either service-loss error, waits 3 seconds.
        Assert.Equal(TimeSpan.FromSeconds(3), ServiceLossResume.NextDelay(unreachable, true, false, 0));
        Assert.Equal(TimeSpan.FromSeconds(3), ServiceLossResume.NextDelay(stopping, true, false, 0));
        // Later attempts follow our own failed resumes, whatever they failed with.
        Assert.Equal(TimeSpan.FromSeconds(10), ServiceLossResume.NextDelay("IOException", false, false, 1));
        Assert.Equal(TimeSpan.FromSeconds(30), ServiceLossResume.NextDelay("IOException", false, false, 2));
        // Attempt 3 returns null, so at most three resumes follow one drop.
        Assert.Null(ServiceLossResume.NextDelay(unreachable, true, false, 3));

        // Attempt 0 needs both a service-loss error and a drop from up. A stop request or a
        // missing error refuses the resume even at a later attempt.
        Assert.Null(ServiceLossResume.NextDelay("IOException", true, false, 0));
        Assert.Null(ServiceLossResume.NextDelay(unreachable, false, false, 0));
        Assert.Null(ServiceLossResume.NextDelay(unreachable, true, stopAsked: true, 1));
        Assert.Null(ServiceLossResume.NextDelay(null, true, false, 1));

        // DropVerdict gives the log text for the first resume decision and names why a drop is not
        // resumed.
        Assert.Equal("resume=yes", ServiceLossResume.DropVerdict(stopping, false));
        Assert.Equal("resume=no reason=stop_asked", ServiceLossResume.DropVerdict(stopping, true));
        Assert.Equal("resume=no reason=no_error", ServiceLossResume.DropVerdict(null, false));
        Assert.Equal("resume=no reason=not_service_loss", ServiceLossResume.DropVerdict("IOException", false));
    }

    [Fact]
    public void DroppedWhileUpCarriesThroughDisconnecting()
    {
        // Step feeds back the flag it returned, as a caller would over successive status changes.
        static bool Step(VpnStatus from, VpnStatus to, bool flag) => ServiceLossResume.DroppedWhileUp(from, to, flag);

        // Leaving Connected sets the flag, and the flag survives the Disconnecting step, so the
        // final move to Disconnected still counts as a drop from up.
        var flag = Step(VpnStatus.Connected, VpnStatus.Disconnecting, false);
        Assert.True(flag);
        Assert.True(Step(VpnStatus.Disconnecting, VpnStatus.Disconnected, flag));
        // Unstable counts as up: leaving it for Disconnected is a drop even with the flag clear,
        // and moving from Connected to Unstable keeps a set flag.
        Assert.True(Step(VpnStatus.Unstable, VpnStatus.Disconnected, false));
        Assert.True(Step(VpnStatus.Connected, VpnStatus.Unstable, true));

        // Leaving a connect attempt, or a disconnect that did not start from up, is no drop from up.
        Assert.False(Step(VpnStatus.Connecting, VpnStatus.Disconnected, false));
        Assert.False(Step(VpnStatus.Disconnecting, VpnStatus.Disconnected, false));
        // Any connect attempt clears the flag.
        Assert.False(Step(VpnStatus.Disconnected, VpnStatus.Connecting, true));
    }

    [Fact]
    public void DnsGuardStepFollowsTunnelPhaseWithTransientGrace()
    {
        // With no restart time given, Start is returned when the tunnel is up and the guard is not
        // running, and Stop when it is down and running. Otherwise the result is None.
        Assert.Equal(GuardStep.Start, DnsGuardPolicy.NextGuardStep(false, TunnelPhase.Up, null));
        Assert.Equal(GuardStep.None, DnsGuardPolicy.NextGuardStep(true, TunnelPhase.Up, null));
        Assert.Equal(GuardStep.Stop, DnsGuardPolicy.NextGuardStep(true, TunnelPhase.Down, null));
        Assert.Equal(GuardStep.None, DnsGuardPolicy.NextGuardStep(false, TunnelPhase.Down, null));

        // A restart keeps the block until the grace has run out, and forever when its length is unknown.
        var grace = DnsGuardPolicy.TransientGrace;
        Assert.Equal(GuardStep.None, DnsGuardPolicy.NextGuardStep(true, TunnelPhase.Transient, null));
        // The third argument is how long the restart has lasted. One second short of
        // TransientGrace the block stays, and at TransientGrace itself it stops, so the bound is
        // inclusive.
        Assert.Equal(GuardStep.None, DnsGuardPolicy.NextGuardStep(true, TunnelPhase.Transient, grace - TimeSpan.FromSeconds(1)));
        Assert.Equal(GuardStep.Stop, DnsGuardPolicy.NextGuardStep(true, TunnelPhase.Transient, grace));
        // A guard that is not running is not started during a restart, even after five minutes.
        Assert.Equal(GuardStep.None, DnsGuardPolicy.NextGuardStep(false, TunnelPhase.Transient, TimeSpan.FromMinutes(5)));
    }
}
