using Norlelio.Core.L10n;

namespace Norlelio.Core;

// What the main screen shows. A pure function of service state — that is exactly
// why this mapping is testable without a GUI.
//
// Display fields live here rather than in the view: the screen must be five lines
// of bindings, not a gallery of ternaries, or a second head will grow one.
public sealed record MainScreenState
{
    // Placeholder for “not known yet”. Not a word shown as text.
    public const string UnknownToken = "…";

    public VpnStatus Tunnel { get; init; } = VpnStatus.Disconnected;

    // null = account state not known yet (initial load).
    public AccountState? Account { get; init; }
    public string Token { get; init; } = UnknownToken;

    // Last node the user chose. “Which node was actually used” and “what the user
    // chose” are different questions. The second one lives here.
    public VpnNode? SelectedNode { get; init; }

    // Short summary of a local failure, for the message area next to the switch.
    public string ErrorMessage { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Error, so a message set without a kind keeps the attention mark and
    /// ErrorRecovering stays false.
    /// </summary>
    public BannerKind ErrorKind { get; init; } = BannerKind.Error;

    // A recovery cycle is in flight. Wording only — Connecting / Connected are unchanged.
    public bool Recovering { get; init; }

    // Anchor for the session timer. The row shows an elapsed time rather than the
    // wall clock, because this is what it actually measures.
    public DateTimeOffset? ConnectedSince { get; init; }

    // External address (hostname as label). null until the service has checked —
    // the subtitle then falls back to its plain wording.
    public string? PublicAddress { get; init; }

    // Latency of nodes, keyed by node Location. AUTO never keys here — it is an
    // instruction, not a destination to be timed.
    public IReadOnlyDictionary<string, NodeLatency> Latency { get; init; } =
        new Dictionary<string, NodeLatency>(StringComparer.Ordinal);

    // A latency sweep is running right now.
    public bool MeasuringLatency { get; init; }

    // Network lockdown is on. With it on, a failed connect does NOT lift the block,
    // so the dome state no longer tracks real connectivity.
    public bool Lockdown { get; init; }

    /// <summary>
    /// An unknown account counts as able to connect, so this never overlaps LockdownBlocksAccess,
    /// which needs an explicit false.
    /// </summary>
    private bool IsLockedDown => Lockdown && Tunnel == VpnStatus.Disconnected && (Account?.CanConnect ?? true);

    // Lockdown is on, the service is Disconnected, but access no longer allows
    // connecting (e.g. the paid period ended overnight). The main state must not
    // promise protection when there is no access to lock down behind.
    public bool LockdownBlocksAccess =>
        Lockdown && Tunnel == VpnStatus.Disconnected && (Account?.CanConnect == false);

    // On, or On but unstable.
    public bool IsConnected => Tunnel is VpnStatus.Connected or VpnStatus.Unstable;

    // Either direction in flight.
    public bool IsBusy => Tunnel is VpnStatus.Connecting or VpnStatus.Disconnecting;

    // Only the start of an attempt is locked; a user already connected can always
    // disconnect, and a connecting attempt can always be cancelled.
    //
    // Closing a connection must never be blocked on account state — otherwise a user
    // would be stuck inside a tunnel they could not leave.
    public bool CanToggle =>
        IsConnected || Tunnel == VpnStatus.Connecting || (Account?.CanConnect ?? true);

    // THE main toggle. Visibility and availability are two different things; keeping
    // them apart is what keeps the control on the screen instead of behind a paywall.
    public bool DomeEnabled => CanToggle && Tunnel != VpnStatus.Disconnecting;

    // The ONE shared rule for which dome state the main screen must ask for.
    public DomeMode Dome => Tunnel switch
    {
        VpnStatus.Connected => DomeMode.On,
        VpnStatus.Unstable => DomeMode.Unstable,
        VpnStatus.Connecting => DomeMode.Connecting,
        VpnStatus.Disconnecting => DomeMode.Disconnecting,
        _ => Account is { CanConnect: false } ? DomeMode.Unconsented : DomeMode.Off
    };

    // Pressing the toggle stops the connection or the attempt rather than starting one.
    public bool TogglePressStops => IsConnected || Tunnel == VpnStatus.Connecting;

    /// <summary>
    /// A null account still reads "connect", matching CanToggle. Only an explicit CanConnect of
    /// false reads unavailable.
    /// </summary>
    public string ActionText => Tunnel switch
    {
        VpnStatus.Connected or VpnStatus.Unstable => L.Get("main.action.disconnect"),
        VpnStatus.Connecting => L.Get("main.action.cancel"),
        VpnStatus.Disconnecting => L.Get("main.action.disconnecting"),
        _ => Account is { CanConnect: false } ? L.Get("main.action.unavailable") : L.Get("main.action.connect")
    };

    /// <summary>
    /// Lockdown wording is checked before access wording, and only in the disconnected arm. A null
    /// account reads unprotected, not no access.
    /// </summary>
    public string StatusTitle => Tunnel switch
    {
        VpnStatus.Connected => L.Get("main.status.protected"),
        VpnStatus.Unstable => L.Get("main.status.unstable"),
        VpnStatus.Connecting => L.Get("main.status.connecting"),
        VpnStatus.Disconnecting => L.Get("main.status.disconnecting"),
        _ when IsLockedDown => L.Get("main.status.lockdown"),
        _ => L.Get(Account is not { CanConnect: false }
            ? "main.status.unprotected"
            : "main.status.noaccess")
    };

    /// <summary>
    /// Order matters in the last arm. Blocked wins over CanPay, so a blocked account that could pay
    /// still sees the blocked line. With neither, the wording falls back to StatusDetail.
    /// </summary>
    public string StatusSubtitle => Tunnel switch
    {
        VpnStatus.Connecting => L.Get(Recovering ? "main.subtitle.recovering" : "main.subtitle.connecting"),
        VpnStatus.Disconnecting => L.Get("main.subtitle.disconnecting"),
        VpnStatus.Unstable => L.Get("main.subtitle.unstable"),
        VpnStatus.Connected => PublicAddress is { } address
            ? L.Format("main.subtitle.address.hidden", address)
            : L.Get("main.subtitle.protected"),
        _ => Account is null
                 ? L.Get("main.subtitle.account.checking")
                 : !Account.CanConnect && Account.Status == SubscriptionStatus.Blocked
                     ? L.Get("main.subtitle.blocked")
                     : !Account.CanConnect && CanPay
                         ? L.Get("main.subtitle.pay")
                         : !Account.CanConnect
                             ? StatusDetail
                             : PublicAddress is { } address
                                 ? L.Format("main.subtitle.address.visible", address)
                                 : L.Get("main.subtitle.tap")
    };

    // “02:34:10” — elapsed time of the current session, or string.Empty when there is no
    // session to show. The row stays in place either way so the layout does not jump.
    // Hours are not clamped: a tunnel left open for a day reads “24:10:00”, which is
    // more useful than the day silently becoming “00:10”.
    public string SessionText(DateTimeOffset now)
    {
        // No anchor means no session, so the row stays empty instead of showing 00:00:00.
        if (ConnectedSince is not { } since) return string.Empty;
        var elapsed = now - since;
        // A start time later than now, from a clock change or skew, shows 00:00:00 instead of a
        // negative time.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Minutes and Seconds are components, not totals: 90 minutes 5 seconds gives "01:30:05".
        // Fractions of a second are truncated.
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    // What the account actually allows, as one short phrase.
    // Built only from already-normalised fields, so it uses the same vocabulary as
    // the rest of the screen (see PlanNames).
    public string StatusDetail
    {
        get
        {
            // Lockdown comes first. IsLockedDown also holds while the account is still null, so it
            // wins over "checking".
            if (IsLockedDown) return L.Get("main.detail.lockdown");
            // Fires only for a known account that may not connect.
            if (LockdownBlocksAccess) return L.Get("main.detail.lockdown.noaccess");
            if (Account is null) return L.Get("main.subtitle.account.checking");
            // Free access is decided by Access, not Status, so a free user never reaches the
            // subscription wording below.
            if (Account.Access == AccessLevel.Free) return FreeAccessDetail(Account);

            // A null or negative DaysLeft shows the plan name alone, with no day count.
            return Account.Status switch
            {
                SubscriptionStatus.Active => Account.DaysLeft is { } days && days >= 0
                    ? L.Format("plan.detail.paid", PlanNames.Of(Account, "plan.active"), L.Plural("plural.days.left", days))
                    : PlanNames.Of(Account, "plan.active"),
                SubscriptionStatus.None => L.Get("plan.none"),
                SubscriptionStatus.Expired => L.Get("plan.expired"),
                SubscriptionStatus.Blocked => L.Get("plan.blocked"),
                _ => string.Empty
            };
        }
    }

    // When the daily free amount resets. Shown only for a metered free plan that is
    // not exhausted; the reset time is rendered in the user's local time.
    public string StatusNote
    {
        get
        {
            var a = Account;
            // A quota of zero or below means unmetered, and the exhausted case gets its own note
            // in PlanNote. Both show nothing here.
            if (a is null || a.Access != AccessLevel.Free || a.TrialQuota <= 0 || a.TrialExhausted)
                return string.Empty;
            // A metered plan without a known reset time still gets the generic note.
            if (a.TrialResetsAt is not { } at) return L.Get("plan.quota.note");
            return L.Format("plan.quota.note.resets", LocalTime(at));
        }
    }

    /// <summary>
    /// Null and empty both mean no error.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // A failure the app is handling itself; plain failures keep the attention mark.
    public bool ErrorRecovering => HasError && ErrorKind != BannerKind.Error;

    // Whether the picker can be opened — there is at least one real choice.
    public bool CanPickNode => Account is { ConnectionOptions.Count: > 0 };

    // The single node when there is no choice to make; otherwise null.
    public VpnNode? OnlyNode
        => Account is { ConnectionOptions.Count: 0, Nodes.Count: 1 } a ? a.Nodes[0] : null;

    // Location of the node the user picked, or string.Empty.
    public string SelectedLocation => SelectedNode?.Location ?? string.Empty;

    // CanPay, NOT “access isn’t Paid”. Those are not the same: a Blocked account is
    // not automatically Free.
    public bool CanPay => Account?.CanPay == true;

    /// <summary>
    /// Active asks to renew. Every other status, and an unknown account, asks to pay.
    /// </summary>
    public string PayText => L.Get(Account?.Status == SubscriptionStatus.Active ? "plan.pay.renew" : "plan.pay");

    /// <summary>
    /// With no account the lifted comparison is false, so no reply mark shows.
    /// </summary>
    public bool HasSupportReply => Account?.SupportUnread > 0;

    // The connection option that is actually going to be used: the picked node, the
    // first option when nothing was picked, or the only node when there is no choice.
    // Not “SelectedNode”: that is only what the user explicitly chose, and it is null
    // until they do.
    public VpnNode? CurrentNode
        => Account is { } ? CanPickNode ? SelectedNode ?? Account.ConnectionOptions[0] : OnlyNode : null;

    public bool HasLocation => CurrentNode is not null;

    public string LocationTitle => CurrentNode switch
    {
        null => string.Empty,
        { IsAuto: true } => L.Get("node.auto.title"),
        _ => NodePlace.Title(CurrentNode)
    };

    public string LocationSubtitle => CurrentNode switch
    {
        null => string.Empty,
        { IsAuto: true } => L.Get("node.auto.subtitle"),
        _ => NodePlace.Subtitle(CurrentNode)
    };

    // Country code of the current node, or null — “no code”, never a literal. AUTO
    // comes back null so the chip hides.
    public string? LocationCode => CurrentNode switch
    {
        null or { IsAuto: true } => null,
        var n => NodePlace.Code(n)
    };

    // The measurement behind a node, or null when there is nothing to show: AUTO, a
    // node the map does not know, or a map without it. Pure lookup, no GUI.
    public NodeLatency? LatencyOf(VpnNode? node)
        => node is not null && !node.IsAuto && Latency.TryGetValue(node.Location, out var value) ? value : null;

    // --- Plan block ---------------------------------------------------------------
    // What the account MEANS on this screen, as a pure function of State, testable
    // without Avalonia.

    public PlanKind Plan => Account switch
    {
        null => PlanKind.Loading,
        { Access: AccessLevel.Free } a when a.TrialQuota <= 0 => PlanKind.FreeUnmetered,
        { Access: AccessLevel.Free } a when a.TrialExhausted => PlanKind.FreeExhausted,
        { Access: AccessLevel.Free } => PlanKind.Free,
        { Access: AccessLevel.Paid } => PlanKind.Paid,
        // Not a subscription at all. Its own call to action (PayText … PlanNote).
        _ => PlanKind.NoAccess
    };

    // While the account is not known yet the title says “checking”, not an empty plan.
    public string PlanTitle => Plan switch
    {
        PlanKind.Loading => L.Get("main.subtitle.account.checking"),
        PlanKind.Free => L.Get("plan.free"),
        PlanKind.FreeUnmetered => L.Get("plan.free.unmetered"),
        PlanKind.FreeExhausted => L.Get("plan.free.exhausted"),
        PlanKind.Paid => PlanNames.Of(Account!, "plan.active"),
        _ => Account!.Status switch
        {
            SubscriptionStatus.None => L.Get("plan.none"),
            SubscriptionStatus.Expired => L.Get("plan.expired"),
            SubscriptionStatus.Blocked => L.Get("plan.blocked"),
            _ => L.Get("plan.noaccess")
        }
    };

    /// <summary>
    /// Plan yields Free only when TrialQuota is above zero, so this and PlanProgress never divide
    /// by zero. A paid plan with negative or unknown days shows no value.
    /// </summary>
    public string PlanValue => Plan switch
    {
        PlanKind.Free => L.Format("plan.value.free", Bytes.Format(Account!.TrialLeft), Bytes.Format(Account.TrialQuota)),
        PlanKind.Paid when Account!.DaysLeft is { } days && days >= 0 => L.Plural("plural.days.left", days),
        _ => string.Empty
    };

    /// <summary>
    /// "d MMMM" renders the day and full month name in Localization.Culture, with no year. The
    /// exhausted note needs a known reset time, and the pay note needs CanPay.
    /// </summary>
    public string PlanNote => Plan switch
    {
        PlanKind.Free => StatusNote,
        PlanKind.FreeExhausted when Account!.TrialResetsAt is { } at => L.Format("plan.note.resets", LocalTime(at)),
        PlanKind.Paid when Account!.ExpiresAt is { } until =>
            L.Format("plan.note.until", until.ToLocalTime().ToString("d MMMM", Localization.Culture)),
        PlanKind.NoAccess when CanPay => L.Get("plan.note.pay"),
        _ => string.Empty
    };

    // 0..1, or null when there is no honest number to draw. An exhausted free plan
    // reads 0.
    public double? PlanProgress => Plan switch
    {
        PlanKind.Free => (double)Account!.TrialLeft / Account.TrialQuota,
        PlanKind.FreeExhausted => 0.0,
        _ => null
    };

    // Semantic icon key, resolved by the presentation layer.
    public PlanIcon PlanIcon => Plan switch
    {
        // The client has no account object yet — NOT an unsubscribed user.
        PlanKind.Loading => PlanIcon.Hourglass,
        PlanKind.Free or PlanKind.FreeUnmetered => PlanIcon.Gift,
        PlanKind.FreeExhausted => PlanIcon.Empty,
        PlanKind.Paid => PlanIcon.Verified,
        // Blocked accounts get their own glyph; everything else is locked.
        _ => Account?.Status == SubscriptionStatus.Blocked ? PlanIcon.Blocked : PlanIcon.Locked
    };

    /// <summary>
    /// Check order mirrors Plan: unmetered before exhausted, so a zero quota never reads as used
    /// up.
    /// </summary>
    private static string FreeAccessDetail(AccountState state)
    {
        if (state.TrialQuota <= 0) return L.Get("plan.free.unmetered");
        if (state.TrialExhausted)
            return state.TrialResetsAt is { } at
                ? L.Format("plan.detail.free.exhausted.resets", LocalTime(at))
                : L.Get("plan.detail.free.exhausted");
        return L.Format("plan.detail.free", Bytes.Format(state.TrialLeft), Bytes.Format(state.TrialQuota));
    }

    // Wall-clock in the user's zone.
    private static string LocalTime(DateTimeOffset at) => at.ToLocalTime().ToString("HH:mm");
}
