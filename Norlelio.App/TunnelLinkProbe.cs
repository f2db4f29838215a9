using System.Net;
using Norlelio.Core;

namespace SolmeDex;

/// <summary>
/// While the tunnel is unstable, asks the tunnel's DNS server over UDP and TCP and writes what it
/// said to the journal. It only observes: what happens to the tunnel is the watchdog's decision.
/// </summary>
public sealed class TunnelLinkProbe(Action<string> info, Action<string> warn)
{
    /// <summary>How long each of the two checks may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    /// <summary>The gap between two checks of one unstable stretch.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;

    /// <summary><c>0</c> while idle; a slow check is not overlapped by the next tick's.</summary>
    private int _probing;

    /// <summary>Called on every poll tick. Never throws and never waits.</summary>
    public void Observe(bool degraded, Func<IReadOnlyList<IPAddress>> tunnelDns)
    {
        if (!degraded)
        {
            // The next unstable stretch is checked at once.
            _nextCheck = DateTimeOffset.MinValue;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        if (now < _nextCheck || Interlocked.Exchange(ref _probing, 1) != 0) return;
        _nextCheck = now + Interval;
        _ = CheckAsync(tunnelDns);
    }

    private async Task CheckAsync(Func<IReadOnlyList<IPAddress>> tunnelDns)
    {
        try
        {
            var servers = tunnelDns();
            if (servers.Count == 0)
            {
                warn("tunnel dns check servers=[] — the tunnel reports no dns server");
                return;
            }
            // Only the first server is checked, UDP and TCP at the same time.
            var server = servers[0];
            var udp = TunnelProbe.DnsOverUdpDetailedAsync(server, Timeout, CancellationToken.None);
            var tcp = TunnelProbe.DnsOverTcpDetailedAsync(server, Timeout, CancellationToken.None);
            await Task.WhenAll(udp, tcp).ConfigureAwait(false);
            var line = $"tunnel dns check servers={LogFormat.List(servers)} server={server} udp={udp.Result} tcp={tcp.Result}";
            if (udp.Result.Answered || tcp.Result.Answered) info(line);
            else warn(line);
        }
        catch (Exception ex)
        {
            warn($"tunnel dns check not run {LogFormat.Error(ex)}");
        }
        finally
        {
            Volatile.Write(ref _probing, 0);
        }
    }
}
