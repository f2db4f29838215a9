using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Norlelio.Core;

namespace Norlelio.Vpn;

// The service-side driver of the system resolver guard. The block is raised while
// the tunnel is up and lifted once the tunnel goes down or stays in transition past
// a grace period. A watch loop keeps verifying the block while it stands.
internal sealed class TunnelDnsGuard : IDisposable
{
    /// <summary>
    /// Early retries wait one second, and the watch cadence is fifteen seconds. With no forced
    /// addresses, a rising guard retries every second for 20 ticks (about 20 s), then every 15 s.
    /// </summary>
    private static readonly TimeSpan GuardRiseDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan GuardWatchDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DiagnoseTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Engine and filter refusals switch to the slow cadence on the 4th failure, because the check
    /// is `&gt;`. The first 5 silent-resolver ticks wait 1 s and later ones 15 s. Three consecutive
    /// failed probes while the block is up, about 30 s apart in total, clear the block.
    /// </summary>
    private const int GuardRiseTicks = 20, GuardEngineAttempts = 3, GuardProbeFailures = 3, GuardPathAttempts = 5;
    /// <summary>
    /// At the 15 s watch cadence, the filters are checked roughly once a minute.
    /// </summary>
    private const int WatchVerifyEveryTicks = 4;
    private const string Area = "dns";

    private readonly DnsGuard _dnsGuard;
    private readonly Lock _guardGate = new();
    private CancellationTokenSource? _guardPoll;
    private readonly Lock _phaseGate = new();
    private bool _running;
    private DateTimeOffset? _transientSince;
    private TunnelPhase _lastPhase = TunnelPhase.Down;
    private CancellationTokenSource? _graceCheck;
    private Func<IReadOnlyList<IPAddress>> _forcedServerDns;

    // A stopped guard loop is revived at most once per watch cycle.
    private DateTimeOffset _lastRevive = DateTimeOffset.MinValue;

    public TunnelDnsGuard(Func<IReadOnlyList<IPAddress>> forcedServerDns)
    {
        _forcedServerDns = forcedServerDns;
        _dnsGuard = new(null);
    }

    /// <summary>
    /// This is the wanted state, not whether a loop is alive. A loop can have exited while this
    /// stays true.
    /// </summary>
    public bool IsActive
    {
        get
        {
            using var _ = _phaseGate.EnterScope();
            return _running;
        }
    }

    /// <summary>
    /// Called from state events and from the grace-check task. All phase state, and the Start and
    /// Stop calls, run under _phaseGate.
    /// </summary>
    public void Observe(TunnelPhase phase)
    {
        using var _ = _phaseGate.EnterScope();
        _lastPhase = phase;

        // The grace clock starts at the first Transient of a window and holds while
        // Transient repeats, so the policy's deadline measures the whole window; any
        // other phase lets it go.
        if (phase == TunnelPhase.Transient)
            _transientSince ??= DateTimeOffset.UtcNow;
        else
            _transientSince = null;

        // This is null except in Transient, which always sets _transientSince above, so the grace
        // scheduling below can dereference it. Example: Transient at t=0 and again at t=5 s gives
        // 5 s.
        var elapsed = _transientSince is { } since ? (TimeSpan?)(DateTimeOffset.UtcNow - since) : null;
        switch (DnsGuardPolicy.NextGuardStep(_running, phase, elapsed))
        {
            case GuardStep.Start:
                _running = true;
                Start();
                break;
            case GuardStep.Stop:
                _running = false;
                Stop();
                break;
            default:
                // The loop can have exited while _running stays true (a start racing a
                // stop, or a loop that ended on its own); a Connected tick revives it,
                // at most once per watch cycle.
                if (phase == TunnelPhase.Up
                    && _running
                    && !PollAlive()
                    && DateTimeOffset.UtcNow - _lastRevive >= GuardWatchDelay)
                {
                    _lastRevive = DateTimeOffset.UtcNow;
                    AppJournal.Current.Warn(Area, "guard loop found stopped — restarting");
                    Start();
                }
                break;
        }

        // A Transient window outliving the grace lifts the block on its own deadline,
        // without waiting for the next state event that may never come.
        if (phase == TunnelPhase.Transient && _running)
            ScheduleGraceCheck(DnsGuardPolicy.TransientGrace - elapsed!.Value);
        else
            CancelGraceCheck();
    }

    /// <summary>
    /// A null slot means no loop owns it, because a loop clears its own entry when it exits.
    /// </summary>
    private bool PollAlive()
    {
        using var _ = _guardGate.EnterScope();
        return _guardPoll != null;
    }
    /// <summary>
    /// At most one check is pending, so later Transient ticks keep the first deadline. A negative
    /// remainder runs the check at once. On firing, Observe replays the last phase, and the longer
    /// elapsed time lets the policy lift the block.
    /// </summary>
    private void ScheduleGraceCheck(TimeSpan delay)
    {
        if (_graceCheck != null) return;
        var check = new CancellationTokenSource();
        _graceCheck = check;
        Task.Run(async () =>
        {
            try { await Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, check.Token); }
            catch (OperationCanceledException) { check.Dispose(); return; }
            TunnelPhase? current = null;
            using (var _ = _phaseGate.EnterScope())
            {
                // A check that was cancelled or replaced finds another source here and does
                // nothing.
                if (ReferenceEquals(_graceCheck, check))
                {
                    _graceCheck = null;
                    current = _lastPhase;
                }
            }
            check.Dispose();
            if (current is { } phase) Observe(phase);
        });
    }

    /// <summary>
    /// Cancelling wakes the pending delay, and that task disposes its own source.
    /// </summary>
    private void CancelGraceCheck()
    {
        _graceCheck?.Cancel();
        _graceCheck = null;
    }

    private void Start()
    {
        // Resolution cached before the block rose must not outlive it: flush once
        // now, then once more when the guard is confirmed up.
        SystemDns.FlushResolver();
        _dnsGuard.AllowRise();

        // The slot is swapped under _guardGate so only the newest loop owns it.
        var poll = new CancellationTokenSource();
        CancellationTokenSource? previous;
        using (var _ = _guardGate.EnterScope())
        {
            previous = _guardPoll;
            _guardPoll = poll;
        }
        // Taken out of the slot, the previous loop's source is left undisposed by its loop.
        previous?.Cancel();
        // The loop raises the block once the tunnel's own DNS answers, then watches it:
        // it re-checks the installed filters every few ticks, and after consecutive
        // probe failures clears the block and goes back to raising it.
        _ = Task.Run(async () =>
        {
            var reported = new HashSet<string>();
            var rising = true;
            var riseTicks = 0;
            var engineFailures = 0;
            var watchTicks = 0;
            var probeFailures = 0;
            var pathWarned = false;
            var pathTicks = 0;
            var slowWarned = false;

            // Each distinct verdict is logged once; reported suppresses repeats.
            var sinceStart = Stopwatch.StartNew();
            var listed = false;
            try
            {
                while (true)
                {
                    var tunnel = TunnelAdapter.Query();
                    // Adapter and forced servers are re-read on every tick, so changes between
                    // ticks are picked up.
                    var ownDns = new List<IPAddress>(tunnel?.DnsServers ?? []);
                    ownDns.AddRange(_forcedServerDns());
                    var foreignDns = TunnelAdapter.QueryNonTunnelDns();

                    if (!listed && rising)
                    {
                        listed = true;
                        AppJournal.Current.Info(Area, $"guard start adapter_dns={LogFormat.List(tunnel?.DnsServers ?? [])} forced={LogFormat.List(_forcedServerDns())} foreign={LogFormat.List(foreignDns)}");
                    }

                    // With no candidates, the raise is not held back and goes straight to
                    // activation.
                    var probeCandidates = DnsGuardPolicy.ProbeCandidates(ownDns).ToList();

                    // While rising, a tunnel resolver that does not answer yet holds the
                    // raise back.
                    if (rising
                        && probeCandidates.Count > 0
                        && !await AnyOwnServerAnswersAsync(probeCandidates, poll.Token))
                    {
                        var (detail, reason) = await DiagnoseAsync(probeCandidates, poll.Token);
                        // The key uses the short reason only. Changing detail text for the same
                        // reason is not logged again, except for the first warning after a reset.
                        if (reported.Add("silent " + reason) || !pathWarned)
                        {
                            AppJournal.Current.Warn(Area, "resolver silent — block not raised since_start=" + LogFormat.Span(sinceStart.Elapsed) + " " + detail);
                            pathWarned = true;
                        }
                        // pathTicks resets only when the block is cleared. After 5 quick ticks,
                        // silent ticks stay at 15 s.
                        var waitNoPath = ++pathTicks <= GuardPathAttempts ? GuardRiseDelay : GuardWatchDelay;
                        await Task.Delay(waitNoPath, poll.Token); continue;
                    }

                    var result = _dnsGuard.Activate(ownDns, foreignDns);
                    // Deactivated ends the loop. Its slot is then cleared, so a later Connected
                    // event can revive it.
                    if (result.Outcome == DnsGuardOutcome.Deactivated) return;
                    // A raised block also logs what it blocks and the tunnel's own servers.
                    var verdict = result.Outcome == DnsGuardOutcome.Activated
                        ? $"guard up outcome={result} blocked=" + DnsGuardPolicy.DescribeBlocked(DnsGuardPolicy.BlockedDestinations(ownDns, foreignDns)) + " own=" + LogFormat.List(ownDns)
                        : $"guard outcome={result}";
                    if (reported.Add(verdict)) AppJournal.Current.Info(Area, verdict);

                    if (result.Success)
                    {
                        engineFailures = 0;
                        if (rising)
                        {
                            rising = false;
                            SystemDns.FlushResolver();
                            SystemDns.OnGuardUp();
                            AppJournal.Current.Info(Area, "resolver first answer since_start=" + LogFormat.Span(sinceStart.Elapsed));
                        }

                        // The installed filters are checked against the store every few
                        // watch ticks; missing ones are reinstalled on the next pass.
                        if (++watchTicks >= WatchVerifyEveryTicks)
                        {
                            watchTicks = 0;
                            if (_dnsGuard.IsGuardDrifted())
                            {
                                AppJournal.Current.Warn(Area, "filters missing from store — reinstalling");
                                _dnsGuard.InvalidateActive();
                                continue;
                            }
                        }

                        // While the block stands, the tunnel's own servers must keep answering.
                        if (await AnyOwnServerAnswersAsync(ownDns, poll.Token))
                        {
                            // An answer breaks the streak, so the block is removed only
                            // after consecutive failures, never by spread-out misses.
                            if (probeFailures > 0)
                                AppJournal.Current.Info(Area, $"watch probe recovered after_failures={probeFailures}");
                            probeFailures = 0;
                        }
                        else if (++probeFailures < GuardProbeFailures)
                        {
                            var (detail, _) = await DiagnoseAsync(DnsGuardPolicy.ProbeCandidates(ownDns).ToList(), poll.Token);
                            AppJournal.Current.Warn(Area, $"watch probe failed n={probeFailures}/{GuardProbeFailures} {detail}");
                        }
                        else
                        {
                            // Consecutive silence: clear the block so the system resolves on
                            // its own, and go back to raising it in the rapid cadence.
                            var (detail, _) = await DiagnoseAsync(DnsGuardPolicy.ProbeCandidates(ownDns).ToList(), poll.Token);
                            AppJournal.Current.Warn(Area, $"resolver silent n={probeFailures}/{GuardProbeFailures} — block removed,"
                                 + $" system resolves on its own, watching {detail}");
                            // The block is cleared before rising is allowed again, in the same
                            // order Start uses.
                            _dnsGuard.Clear();
                            SystemDns.OnGuardDown();
                            _dnsGuard.AllowRise();
                            rising = true;
                            pathTicks = 0;
                            probeFailures = 0;
                            riseTicks = 0;
                            engineFailures = 0;
                            pathWarned = false;
                            slowWarned = false;
                            // Resetting every counter and the reported set makes the next rise log
                            // and pace as a fresh start.
                            reported.Clear();
                            sinceStart.Restart();
                            listed = false;
                            continue; // the next tick re-probes, and does not verify the filters it just removed
                        }
                        await Task.Delay(GuardWatchDelay, poll.Token);
                    }
                    else if (rising)
                    {
                        // Early failures retry every second. Once the budget is spent
                        // (attempts for refusals, ticks while there are no forced addresses)
                        // the loop warns once and slows to the watch cadence.
                        bool failThresholdReached;
                        // Refusals and unnamed failures share one counter. Example: failures 1 to
                        // 3 retry after 1 s, and failure 4 warns and slows to 15 s.
                        // NoForcedAddresses slows on its 20th tick.
                        if (result.Outcome == DnsGuardOutcome.FiltersRejected)
                            failThresholdReached = ++engineFailures > GuardEngineAttempts;
                        else if (result.Outcome == DnsGuardOutcome.NoForcedAddresses)
                            failThresholdReached = ++riseTicks >= GuardRiseTicks;
                        else
                            failThresholdReached = ++engineFailures > GuardEngineAttempts;
                        if (failThresholdReached && !slowWarned)
                        {
                            AppJournal.Current.Warn(Area,
                                $"guard not raised outcome={result.Outcome} — retrying every {LogFormat.Span(GuardWatchDelay)} while tunnel is up");
                            slowWarned = true;
                        }
                        await Task.Delay(failThresholdReached ? GuardWatchDelay : GuardRiseDelay, poll.Token);
                    }
                    else
                    {
                        await Task.Delay(GuardWatchDelay, poll.Token);
                    }

                }
            }
            catch (OperationCanceledException)
            {
                // Teardown or a restart cancelled the loop.
            }
            catch (Exception ex)
            {
                AppJournal.Current.Failure(Area, "guard loop stopped", ex);
            }
            finally
            {
                // Clears the slot only if no newer loop has taken it, so the observer can
                // tell this loop is gone. Only then is the source disposed: one that Start or
                // Stop took out of the slot is theirs to cancel, and is left undisposed.
                using var clearScope = _guardGate.EnterScope();
                if (ReferenceEquals(_guardPoll, poll)) { _guardPoll = null; poll.Dispose(); }
            }
        });
    }

    /// <summary>
    /// The block is cleared even when no loop is running. The stop is logged only when a loop was
    /// registered.
    /// </summary>
    private void Stop()
    {
        CancellationTokenSource? poll;
        using (var _ = _guardGate.EnterScope()) { poll = _guardPoll; _guardPoll = null; }
        poll?.Cancel();
        if (poll != null) AppJournal.Current.Info(Area, "guard stop — tunnel down or reconnecting past grace");
        _dnsGuard.Clear();
        SystemDns.OnGuardDown();
        SystemDns.FlushResolver();
    }

    // Stops the poll loop without waiting for the tunnel to close and clears any
    // installed block.
    public void Dispose()
    {
        // Cancelling the grace check first keeps it from replaying a phase and raising the block
        // again.
        using var _ = _phaseGate.EnterScope();
        CancelGraceCheck();
        _running = false;
        _transientSince = null;
        Stop();
    }

    // Diagnosis detail for one failing attempt: one result per protocol leg, so a
    // single failing protocol names its own error.
    private static async Task<(string Detail, string Reason)> DiagnoseAsync(
        IReadOnlyList<IPAddress> candidates,
        CancellationToken ct)
    {
        // Both strings are the same placeholder, which keeps the "silent" key stable when there
        // are no candidates.
        if (candidates.Count == 0) return ("server=none", "server=none");
        var server = candidates[0];
        // Only the first candidate is diagnosed, over UDP and TCP concurrently, each bounded by
        // four seconds.
        var udpTask = TunnelProbe.DnsOverUdpDetailedAsync(server, DiagnoseTimeout, ct);
        var tcpTask = TunnelProbe.DnsOverTcpDetailedAsync(server, DiagnoseTimeout, ct);
        await Task.WhenAll(udpTask, tcpTask);
        return ($"server={server} udp={udpTask.Result} tcp={tcpTask.Result}",
            $"server={server} udp={udpTask.Result.Reason} tcp={tcpTask.Result.Reason}");
    }

    /// <summary>
    /// Returns at the first probe that answers without waiting for slower ones. It returns false
    /// only when every probe fails, or when there are no candidates, which then counts as a failed
    /// watch probe.
    /// </summary>
    private static async Task<bool> AnyOwnServerAnswersAsync(IReadOnlyList<IPAddress> ownDns, CancellationToken ct)
    {
        var pending = DnsGuardPolicy.ProbeCandidates(ownDns)
            .Select(server => SystemDns.ProbeServerAsync(server, ct)).ToList();
        while (pending.Count > 0)
        {
            var finished = await Task.WhenAny(pending);
            pending.Remove(finished);
            if (await finished) return true;
        }
        return false;
    }
}
