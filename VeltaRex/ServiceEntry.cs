/*
 * Runs the Linux VPN service until SIGTERM or Ctrl+C cancels one shared token. Startup prepares
 * the public folder and its private "-api" sibling, opens the journals, and clears what an earlier
 * run left: its own transport files, DNS routings and adapter addresses. It then starts the
 * lockdown and the loop guard and hands control to PollRequestsAsync. Each poll takes connect
 * requests, tracks the requesting owner process, and feeds the tunnel phase to the DNS guard, the
 * lockdown and the API file publisher. Shutdown then runs in a fixed order, and an exception from
 * the loop is rethrown only after that cleanup.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Norlelio.Core;
using VpnHood.Core.Client.Abstractions;
using VpnHood.Net.VpnAdapters.LinuxTun;

namespace VeltaRex;

/// <summary>
/// The shared service loop. Poll, reconcile, keep running across connections;
/// stop on SIGTERM or Ctrl+C. Owns all OS-boundary policy: the folder, traversal
/// safety, journals, and the loop guard.
/// </summary>
public static class ServiceEntry
{
    /// <summary>
    /// With the owner check on every 16th poll, a vanished owner is noticed after roughly 16 × 300
    /// ms ≈ 4.8 s.
    /// </summary>
    private static readonly TimeSpan RequestPollInterval = TimeSpan.FromMilliseconds(300);

    // A request older than this is stale (startup leftover, crashed owner's) and is
    // discarded unprocessed rather than honored.
    private static readonly TimeSpan StaleRequestWindow = TimeSpan.FromSeconds(90);

    // The process-identity proof must match closely — recycled PIDs start later.
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes, the largest vpn.config that ConfigUsable accepts.
    /// </summary>
    private const long MaxConfigBytes = 1024 * 1024;

    public static async Task<int> RunAsync(string? apiUrls = null)
    {
        var folder = ServiceFolder.Path;
        // Trimming the trailing slash makes the suffix rename the folder rather than add a child:
        // "/srv/x/" becomes "/srv/x-api".
        var privateFolder = folder.TrimEnd('/') + "-api";
        var transport = ProcTransport.ForConfigFolder(folder);
        try
        {
            var user = Environment.GetEnvironmentVariable("NORLELIO_USER");
            // PreparePrivate runs only when Prepare reports no problem, so the first non-null
            // problem string decides the exit code 3.
            var problem = ServiceFolderAccess.Prepare(folder, user, message => Warn("service", message))
                          ?? ServiceFolderAccess.PreparePrivate(privateFolder);
            if (problem != null)
            {
                await Console.Error.WriteLineAsync($"E service  folder rejected detail=\"{problem}\"");
                return 3;
            }
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"E service  folder unavailable path={folder} {LogFormat.Error(ex)}");
            return 3;
        }

        var logs = ServiceFiles.LogsFolder(folder);
        AppJournal.OpenAt(logs);
        // A journal that failed to open is reported but does not stop startup.
        if (AppJournal.Current.Path == null)
            Error("service", $"journal not opened path={Path.Combine(logs, AppJournal.FileName)}");
        EngineJournal.Install(logs);

        // Runs before the lockdown starts or a new agent is published, so old request files are
        // never mistaken for new ones.
        transport.CleanupOwnFiles(); // stale request/published from a crashed run

        // Lockdown before the tunnel exists.
        var lockdown = new LockdownController(
            transport,
            NftLockdownFirewall.ForThisProcess(ServiceFiles.AdapterName),
            LockdownController.HostsOf(apiUrls));
        lockdown.Start();

        // Engine routings the last run left behind (crash/kill/-9): purge the
        // OLD network before this run's engine installs a new one.
        var guardPurge = DnsGuard.PurgeLeftovers();
        Info("dns", $"startup purge outcome={guardPurge}");

        // …and the engine's own addresses from the previous run; only after the purge.
        try { LinuxTunVpnAdapter.RemoveLeftovers(ServiceFiles.AdapterName, ServiceFiles.AdapterName); }
        catch (Exception ex) { Warn("dns", $"engine leftovers not removed {LogFormat.Error(ex)}"); }

        // A failed loop guard is only reported on stderr; the service keeps running without it.
        var loopGuardError = TunnelLoopGuard.Install();
        if (loopGuardError != null)
            await Console.Error.WriteLineAsync($"E service  loop guard not installed: {loopGuardError}");
        else
            Info("service", "loop guard installed");

        using var cts = new CancellationTokenSource();
        using var registration = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, ctx =>
            {
                // Setting Cancel suppresses the default termination, so control returns from the
                // poll loop and the shutdown sequence below still runs; the Ctrl+C handler does
                // the same.
                ctx.Cancel = true;
                cts.Cancel();
            });

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        // A config that is not a small regular file (a symlink, say) is never
        // read: it is deleted, and the client runs without one.
        if (!ConfigUsable(transport))
        {
            Warn("tunnel", "vpn.config is not a regular file or exceeds the size limit — deleted");
            // Deletes only the file that ConfigUsable rejected, such as a dangling symlink or an
            // oversized file; a missing file is already usable.
            ProcTransport.TryDelete(Path.Combine(transport.ConfigFolder, ProcTransport.ConfigFileName));
        }

        var api = new ApiFilePublisher(privateFolder, folder);
        VeltaRex? service;
        try
        {
            service = new VeltaRex(transport, privateFolder, lockdown);
            // The first Sync sits inside this try, so a publishing failure here ends startup with
            // exit code 4.
            api.Sync();
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"E service  host not started: {ex}");
            return 4;
        }

        // The lambda reads service.Client at each call, so the guard always sees the client the
        // factory created last.
        var guard = new TunnelDnsGuard(() => ForcedDns(service.Client));
        transport.PublishAgent(new ProcAgentInfo());
        Info("service", $"started version={AppVersion.Current} os=\"{RuntimeInformation.OSDescription}\""
                        + $" folder={transport.ConfigFolder}");

        // Capturing the error instead of letting it propagate keeps the cleanup below reachable.
        Exception? error = null;
        try
        {
            await PollRequestsAsync(transport, service, guard, api, lockdown, cts.Token);
        }
        catch (Exception ex)
        {
            error = ex;
        }

        var state = service.Client?.State ?? ClientState.None;
        // A tunnel already down gets a null reason; a live one gets ServiceStoppingException
        // passed to Disconnect.
        var reason = TunnelPhases.Of(state) == TunnelPhase.Down
            ? null
            : new ServiceStoppingException();
        if (reason is not null)
            Info("tunnel", $"service stopping under live tunnel state={state} — window will reconnect");

        try
        {
            // WaitAsync limits the wait to 5 s; the resulting TimeoutException is logged below,
            // and the remaining cleanup still runs.
            await service.Disconnect(reason).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Error("service", $"tunnel shutdown failed {LogFormat.Error(ex)}");
        }
        service.Dispose();
        api.Withdraw();
        guard.Dispose();
        // This purge runs after the guard is disposed, so it also catches routings the guard held
        // until then.
        var finalPurge = DnsGuard.PurgeLeftovers(); // nothing of ours is left behind
        Info("dns", $"shutdown purge outcome={finalPurge}");
        TunnelLoopGuard.Remove();
        lockdown.TunnelDown();
        transport.UnpublishAgent();

        Info("service", "stopped");
        // ExceptionDispatchInfo keeps the loop exception's original stack trace; in that case 0 is
        // never returned.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return 0;
    }

    /// <summary>
    /// One place for a connection request: the process-identity half of the
    /// owner proof, then the real connect.
    /// </summary>
    private static async Task PollRequestsAsync(
        ProcTransport transport,
        VeltaRex service,
        TunnelDnsGuard guard,
        ApiFilePublisher api,
        LockdownController lockdown,
        CancellationToken ct)
    {
        // A null pid means no owner is tracked and the liveness check is skipped.
        int? ownerPid = null;
        // Either of the two start-time fields may be null; OwnerAlive prefers the ticks.
        long? ownerTicks = null;
        DateTimeOffset? ownerWall = null;
        // Counts only polls made while an owner is tracked, because the pid test short-circuits
        // before the increment, and it is not reset when a new owner arrives.
        var pollCount = 0;
        var journal = new EngineStateJournal();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var request = transport.TryTakeRequest();
                if (request is not null)
                {
                    // The checks run in order: version, then age, then config. A request is
                    // recorded and acted on only when it passes all three.
                    if (request.Version != ProcTransport.ProtocolVersion)
                    {
                        Warn("tunnel", $"connect request ignored reason=protocol_mismatch request={request.Version} "
                                       + $"service={ProcTransport.ProtocolVersion}");
                    }
                    else if (DateTimeOffset.UtcNow - request.SentUtc > StaleRequestWindow)
                    {
                        Warn("tunnel",
                            $"connect request ignored reason=stale age={LogFormat.Span(DateTimeOffset.UtcNow - request.SentUtc)}");
                    }
                    else if (!ConfigUsable(transport))
                    {
                        Warn("tunnel", "connect request rejected reason=bad_config — vpn.config is not a regular file or exceeds the size limit");
                    }
                    else
                    {
                        ownerPid = request.Pid;
                        ownerTicks = request.ProcessStartTicks;
                        ownerWall = request.ProcessStartUtc;
                        // The returned task is not awaited, so the loop keeps polling while the
                        // connection is made.
                        service.Connect(ct);
                        Info("tunnel", $"connect request accepted owner_pid={request.Pid} — connecting");
                    }
                }

                // Only a verified-gone owner tears the tunnel down. The owner check
                // runs on every 16th poll only, not on each 300 ms tick.
                if (ownerPid is { } pid && ++pollCount % 16 == 0 && !OwnerAlive(pid, ownerTicks, ownerWall))
                {
                    Warn("tunnel", $"owner process gone owner_pid={pid} — disconnecting");
                    service.Disconnect();
                    // Clearing the pid stops further checks until a new request is accepted.
                    ownerPid = null;
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and the iteration goes on, so the updates below still
                // run.
                Error("tunnel", $"connect request poll failed {LogFormat.Error(ex)}");
            }

            var state = service.Client?.State ?? ClientState.None;
            journal.Observe(state);

            // Every poll iteration — including a failed one — feeds the guard.
            try { guard.Observe(TunnelPhases.Of(state)); }
            catch (Exception ex) { Error("dns", $"guard update failed {LogFormat.Error(ex)}"); }

            // A tunnel that is down is reported to the lockdown, which then ticks.
            try
            {
                // TunnelDown is repeated on every poll while the tunnel is down; Tick runs on
                // every poll.
                if (TunnelPhases.Of(state) == TunnelPhase.Down)
                    lockdown.TunnelDown();
                lockdown.Tick();
            }
            catch (Exception ex) { Error("lockdown", $"update failed {LogFormat.Error(ex)}"); }

            try { api.Sync(); }
            catch (Exception ex) { Error("service", $"host api file not published {LogFormat.Error(ex)}"); }

            // Cancellation during the delay throws OperationCanceledException, which ends the loop
            // at once.
            try { await Task.Delay(RequestPollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static IReadOnlyList<IPAddress> ForcedDns(VpnHood.Core.Client.VpnHoodClient? client)
    {
        // No client, no session, or a user-suppressed DNS config all yield an empty list.
        var dns = client?.Session?.Info.DnsConfig;
        return dns is null || dns.IsUserSuppressed ? [] : dns.DnsServers;
    }

    private static bool ConfigUsable(ProcTransport transport)
    {
        var path = Path.Combine(transport.ConfigFolder, ProcTransport.ConfigFileName);

        var file = new FileInfo(path);
        // True when the path neither exists nor is a link, or when it is a regular file within
        // MaxConfigBytes. A dangling symlink has Exists false but a LinkTarget, so it is rejected.
        return (!file.Exists && file.LinkTarget is null)
               || ProcTransport.IsSmallRegularFile(path, MaxConfigBytes);
    }

    private static bool OwnerAlive(int pid, long? startTicks, DateTimeOffset? startedUtc)
    {
        // A pid that has exited, or was reused by a process started at another tick, gives a
        // mismatch and counts as gone.
        if (startTicks is { } ticks)
            return ProcStat.StartTicks(pid) == ticks;

        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Without a recorded start time, the process merely existing counts as alive.
            if (startedUtc is not { } expected) return true;
            try
            {
                var actual = new DateTimeOffset(p.StartTime.ToUniversalTime());
                // Expected 12:00:00 and actual 12:00:01.5 differ by 1.5 s, within the 2 s
                // tolerance, so the owner is alive; 12:00:03 is treated as a recycled pid.
                return (actual - expected).Duration() <= StartTimeTolerance;
            }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private static void Log(JournalLevel level, string area, string message)
    {
        // Each message goes both to the journal and to stdout, with a one-letter level tag and the
        // area left-aligned to 8 characters.
        AppJournal.Current.Write(level, area, message);
        var tag = level switch
        {
            JournalLevel.Warn => 'W',
            JournalLevel.Error => 'E',
            _ => 'I'
        };
        Console.WriteLine($"{tag} {area,-8} {message}");
    }
    private static void Info(string area, string message) => Log(JournalLevel.Info, area, message);
    private static void Warn(string area, string message) => Log(JournalLevel.Warn, area, message);
    private static void Error(string area, string message) => Log(JournalLevel.Error, area, message);
}
