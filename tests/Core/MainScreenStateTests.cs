/*
 * Tests MainScreenState, which turns tunnel status, account, lockdown, recovery and public address
 * into everything the main screen shows. That covers the dome mode, whether the toggle is enabled
 * and what a press does, the action, status and plan texts, progress and icons. The helpers build
 * the three account shapes the rules branch on: paid with an optional expiry, no access with a
 * subscription status, and free with a byte quota. A state with no Account stands for an account
 * still loading. Variants are made with with-expressions so that only one input changes between
 * assertions.
 */
using Norlelio.Core.L10n;

namespace Norlelio.Tests.Core;

// Texts are compared with what L gives for the key the rule must pick, so these tests do not
// depend on the wording in the catalogues.
public sealed class MainScreenStateTests
{
    /// <summary>
    /// The plan name Pro is what PlanTitle and StatusDetail show for a paid account.
    /// </summary>
    private static AccountState Paid(DateTimeOffset? expires = null) => new()
    {
        Status = SubscriptionStatus.Active, Access = AccessLevel.Paid, AccessKey = "key", PlanName = "Pro",
        ExpiresAt = expires
    };

    private static AccountState NoAccess(SubscriptionStatus status, bool canPay = false) =>
        new() { Status = status, Access = AccessLevel.None, CanPay = canPay };

    /// <summary>
    /// A free account is metered by TrialQuota and TrialUsed, and its reset time is optional.
    /// </summary>
    private static AccountState Free(long quota, long used, DateTimeOffset? resets = null) => new()
    {
        Status = SubscriptionStatus.Active, Access = AccessLevel.Free, AccessKey = "key",
        TrialQuota = quota, TrialUsed = used, TrialResetsAt = resets
    };

    [Fact]
    public void DomeAndToggleFollowTunnelAndAccess()
    {
        var locked = NoAccess(SubscriptionStatus.Expired);

        // A user inside a tunnel can always leave it or cancel, whatever the account says.
        var connected = new MainScreenState { Tunnel = VpnStatus.Connected, Account = locked };
        Assert.Equal(DomeMode.On, connected.Dome);
        Assert.True(connected.TogglePressStops);
        Assert.Equal(L.Get("main.action.disconnect"), connected.ActionText);

        // Unstable still offers disconnect, but has its own dome mode.
        var unstable = connected with { Tunnel = VpnStatus.Unstable };
        Assert.Equal(DomeMode.Unstable, unstable.Dome);
        Assert.Equal(L.Get("main.action.disconnect"), unstable.ActionText);

        // While connecting, a press cancels the attempt, and the action reads cancel.
        var connecting = connected with { Tunnel = VpnStatus.Connecting };
        Assert.Equal(DomeMode.Connecting, connecting.Dome);
        Assert.True(connecting.TogglePressStops);
        Assert.Equal(L.Get("main.action.cancel"), connecting.ActionText);

        var disconnecting = new MainScreenState { Tunnel = VpnStatus.Disconnecting, Account = Paid() };
        Assert.Equal(DomeMode.Disconnecting, disconnecting.Dome);
        // Disconnecting disables the dome, so a press cannot start or stop anything while the
        // tunnel is going down.
        Assert.False(disconnecting.DomeEnabled);
        Assert.Equal(L.Get("main.action.disconnecting"), disconnecting.ActionText);

        // Disconnected: only the start of an attempt is gated on access.
        var off = new MainScreenState { Account = Paid() };
        Assert.Equal(DomeMode.Off, off.Dome);
        // Disconnected with paid access, the dome is enabled and a press starts a connection.
        Assert.True(off.DomeEnabled);
        Assert.False(off.TogglePressStops);
        Assert.Equal(L.Get("main.action.connect"), off.ActionText);

        // With no access and no tunnel, the dome shows Unconsented, is disabled and reads
        // unavailable.
        var denied = new MainScreenState { Account = locked };
        Assert.Equal(DomeMode.Unconsented, denied.Dome);
        Assert.False(denied.DomeEnabled);
        Assert.Equal(L.Get("main.action.unavailable"), denied.ActionText);

        // An account not known yet still lets the user start.
        var loading = new MainScreenState();
        Assert.True(loading.DomeEnabled);
        Assert.Equal(L.Get("main.action.connect"), loading.ActionText);
    }

    [Fact]
    public void StatusTextsPickLockdownThenAccessWording()
    {
        // Lockdown wins over "checking" while the account is unknown.
        var guarded = new MainScreenState { Lockdown = true };
        Assert.Equal(L.Get("main.status.lockdown"), guarded.StatusTitle);
        Assert.Equal(L.Get("main.detail.lockdown"), guarded.StatusDetail);
        // With no account known, lockdown does not count as blocking access.
        Assert.False(guarded.LockdownBlocksAccess);

        // Lockdown over an account that lost access must not promise protection.
        var lapsed = guarded with { Account = NoAccess(SubscriptionStatus.Expired) };
        Assert.True(lapsed.LockdownBlocksAccess);
        Assert.Equal(L.Get("main.status.noaccess"), lapsed.StatusTitle);
        Assert.Equal(L.Get("main.detail.lockdown.noaccess"), lapsed.StatusDetail);

        // An account still loading reads unprotected, with the checking subtitle.
        var loading = new MainScreenState();
        Assert.Equal(L.Get("main.status.unprotected"), loading.StatusTitle);
        Assert.Equal(L.Get("main.subtitle.account.checking"), loading.StatusSubtitle);

        // Blocked wins over CanPay; without either the subtitle falls back to the detail.
        Assert.Equal(L.Get("main.subtitle.blocked"),
            new MainScreenState { Account = NoAccess(SubscriptionStatus.Blocked, canPay: true) }.StatusSubtitle);
        Assert.Equal(L.Get("main.subtitle.pay"),
            new MainScreenState { Account = NoAccess(SubscriptionStatus.Expired, canPay: true) }.StatusSubtitle);
        Assert.Equal(L.Get("plan.expired"),
            new MainScreenState { Account = NoAccess(SubscriptionStatus.Expired) }.StatusSubtitle);

        var ready = new MainScreenState { Account = Paid() };
        // A ready paid state asks for a tap. Once the public address is known, the subtitle shows
        // it as visible while disconnected and as hidden while connected.
        Assert.Equal(L.Get("main.subtitle.tap"), ready.StatusSubtitle);
        Assert.Equal(L.Format("main.subtitle.address.visible", "198.51.100.7"),
            (ready with { PublicAddress = "198.51.100.7" }).StatusSubtitle);

        var up = ready with { Tunnel = VpnStatus.Connected };
        Assert.Equal(L.Get("main.status.protected"), up.StatusTitle);
        Assert.Equal(L.Get("main.subtitle.protected"), up.StatusSubtitle);
        Assert.Equal(L.Format("main.subtitle.address.hidden", "203.0.113.9"),
            (up with { PublicAddress = "203.0.113.9" }).StatusSubtitle);

        // Recovering picks its own subtitle while connecting; without it the plain connecting text
        // shows.
        var retrying = ready with { Tunnel = VpnStatus.Connecting, Recovering = true };
        Assert.Equal(L.Get("main.subtitle.recovering"), retrying.StatusSubtitle);
        Assert.Equal(L.Get("main.subtitle.connecting"), (retrying with { Recovering = false }).StatusSubtitle);
    }

    [Fact]
    public void PlanBlockFollowsAccess()
    {
        var loading = new MainScreenState();
        // A loading account shows the hourglass, the checking title, no progress and the plain pay
        // text.
        Assert.Equal((PlanKind.Loading, PlanIcon.Hourglass), (loading.Plan, loading.PlanIcon));
        Assert.Equal(L.Get("main.subtitle.account.checking"), loading.PlanTitle);
        Assert.Null(loading.PlanProgress);
        Assert.Equal(L.Get("plan.pay"), loading.PayText);

        // A zero quota is unmetered, never "used up".
        var unmetered = new MainScreenState { Account = Free(0, 0) };
        Assert.Equal((PlanKind.FreeUnmetered, PlanIcon.Gift), (unmetered.Plan, unmetered.PlanIcon));
        Assert.Equal(L.Get("plan.free.unmetered"), unmetered.StatusDetail);
        // An unmetered free plan has no status note.
        Assert.Equal(string.Empty, unmetered.StatusNote);

        var resets = new DateTimeOffset(2030, 1, 2, 3, 4, 0, TimeSpan.Zero);
        // The reset time is shown as local HH:mm, so the expected text is built the same way and
        // does not depend on the machine's time zone.
        var at = resets.ToLocalTime().ToString("HH:mm");
        var metered = new MainScreenState { Account = Free(100, 25, resets) };
        Assert.Equal(PlanKind.Free, metered.Plan);
        // Progress is the share left: (100 - 25) / 100 = 0.75, and the value shows the 75 left out
        // of 100.
        Assert.Equal(0.75, metered.PlanProgress);
        Assert.Equal(L.Format("plan.value.free", Bytes.Format(75), Bytes.Format(100)), metered.PlanValue);
        Assert.Equal(L.Format("plan.quota.note.resets", at), metered.PlanNote);
        // Without a reset time, the status note is the plain quota note.
        Assert.Equal(L.Get("plan.quota.note"), new MainScreenState { Account = Free(100, 25) }.StatusNote);

        // Used beyond the quota clamps to nothing left.
        var exhausted = new MainScreenState { Account = Free(100, 130, resets) };
        Assert.Equal((PlanKind.FreeExhausted, PlanIcon.Empty), (exhausted.Plan, exhausted.PlanIcon));
        Assert.Equal(0.0, exhausted.PlanProgress);
        Assert.Equal(L.Format("plan.note.resets", at), exhausted.PlanNote);
        Assert.Equal(L.Format("plan.detail.free.exhausted.resets", at), exhausted.StatusDetail);
        Assert.Equal(string.Empty, exhausted.StatusNote);

        // A part day counts as a whole one: just under 10.5 days remain once the test runs, and
        // the value still reads 11 days.
        var paid = new MainScreenState { Account = Paid(DateTimeOffset.UtcNow.AddDays(10.5)) };
        Assert.Equal((PlanKind.Paid, PlanIcon.Verified), (paid.Plan, paid.PlanIcon));
        Assert.Equal("Pro", paid.PlanTitle);
        Assert.Equal(L.Plural("plural.days.left", 11), paid.PlanValue);
        Assert.Equal(L.Format("plan.detail.paid", "Pro", L.Plural("plural.days.left", 11)), paid.StatusDetail);
        // Paid accounts get the renew wording on the pay button.
        Assert.Equal(L.Get("plan.pay.renew"), paid.PayText);
        // A past expiry shows the plan name alone.
        var overdue = new MainScreenState { Account = Paid(DateTimeOffset.UtcNow.AddDays(-2)) };
        Assert.Equal(string.Empty, overdue.PlanValue);
        Assert.Equal("Pro", overdue.StatusDetail);

        // Blocked takes the blocked icon and title even when payment is possible. Expired takes
        // the lock icon, and its pay note appears only when CanPay is set.
        var blocked = new MainScreenState { Account = NoAccess(SubscriptionStatus.Blocked, canPay: true) };
        Assert.Equal((PlanKind.NoAccess, PlanIcon.Blocked), (blocked.Plan, blocked.PlanIcon));
        Assert.Equal(L.Get("plan.blocked"), blocked.PlanTitle);
        var expired = new MainScreenState { Account = NoAccess(SubscriptionStatus.Expired, canPay: true) };
        Assert.Equal(PlanIcon.Locked, expired.PlanIcon);
        Assert.Equal(L.Get("plan.note.pay"), expired.PlanNote);
        Assert.Equal(string.Empty, (expired with { Account = NoAccess(SubscriptionStatus.Expired) }).PlanNote);
    }

    [Fact]
    public void SessionTextShowsElapsedHoursUnclamped()
    {
        // SessionText counts from ConnectedSince up to the given time, and it is empty when
        // ConnectedSince is unset.
        var start = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var state = new MainScreenState { ConnectedSince = start };
        Assert.Equal(string.Empty, new MainScreenState().SessionText(start));
        // 90 minutes 5.9 seconds shows as 01:30:05, so fractions of a second are cut rather than
        // rounded. Hours go past 24 instead of rolling into days, and a time before the start
        // shows zero.
        Assert.Equal("01:30:05", state.SessionText(start.AddMinutes(90).AddSeconds(5.9)));
        Assert.Equal("24:10:00", state.SessionText(start.AddHours(24).AddMinutes(10)));
        Assert.Equal("00:00:00", state.SessionText(start.AddMinutes(-5)));
    }
}
