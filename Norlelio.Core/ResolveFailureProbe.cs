using System.Net;

namespace Norlelio.Core;

/// <summary>
/// Explains a failed name lookup the moment it happens, while the evidence is still true.
/// </summary>
/// <remarks>
/// This prints what is true right now and moves on; it never decides what happens next.
/// </remarks>
public sealed class ResolveFailureProbe
{
    /// <summary>Shared tag for this path's journal lines, so one request can be pulled out of a long session.</summary>
    public const string Area = "api";

    /// <summary>How long each of the two checks may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    private readonly Action<string> _warn;
    private readonly Func<IReadOnlyList<IPAddress>> _resolvers;
    private readonly Func<IPAddress, TimeSpan, CancellationToken, Task<ProbeOutcome>> _udp;
    private readonly Func<IPAddress, TimeSpan, CancellationToken, Task<ProbeOutcome>> _tcp;
    private readonly Func<string?>? _note;

    /// <summary><c>0</c> while idle; attempts that end together must not both ask at once.</summary>
    private int _probing;

    /// <summary>
    /// Unset checks fall back to the system resolver list and the tunnel DNS probes.
    /// </summary>
    public ResolveFailureProbe(
        Action<string> warn,
        Func<IReadOnlyList<IPAddress>>? resolvers = null,
        Func<IPAddress, TimeSpan, CancellationToken, Task<ProbeOutcome>>? udp = null,
        Func<IPAddress, TimeSpan, CancellationToken, Task<ProbeOutcome>>? tcp = null,
        Func<string?>? note = null)
    {
        _warn = warn;
        _note = note;
        _resolvers = resolvers ?? SystemResolvers.Current;
        _udp = udp ?? TunnelProbe.DnsOverUdpDetailedAsync;
        _tcp = tcp ?? TunnelProbe.DnsOverTcpDetailedAsync;
    }

    /// <summary>
    /// Whether <paramref name="ex"/> is the name-lookup failure this probe explains.
    /// </summary>
    public static bool Applies(Exception ex) => LogFormat.ErrorCode(ex) == "dns_not_found";

    /// <summary>Runs the checks for one failed attempt. Never throws.</summary>
    public async Task Observe(Exception ex, int attempt, CancellationToken cancellationToken = default)
    {
        // Exchange claims the slot atomically; an overlapping failure is skipped, not queued.
        if (!Applies(ex) || Interlocked.Exchange(ref _probing, 1) != 0)
        {
            return;
        }
        try
        {
            var resolvers = _resolvers();
            // The note carries its own leading space so it appends cleanly, or adds nothing.
            var note = _note?.Invoke() is { Length: > 0 } saying ? " " + saying : string.Empty;
            if (resolvers.Count == 0)
            {
                _warn($"dns check attempt={attempt} resolvers=[] — system reports no resolver{note}");
                return;
            }

            // Only the first resolver is checked. UDP and TCP run at the same time, each given
            // Timeout, so the check ends in about 4 s, not 8 s.
            var server = resolvers[0];
            var udp = _udp(server, Timeout, cancellationToken);
            var tcp = _tcp(server, Timeout, cancellationToken);
            await Task.WhenAll(udp, tcp).ConfigureAwait(false);

            // Both tasks have completed here, so Result does not block.
            _warn($"dns check attempt={attempt} resolvers={LogFormat.List(resolvers)} server={server} udp={udp.Result} tcp={tcp.Result}{note}");
        }
        catch (Exception probeFailure) when (probeFailure is not OperationCanceledException)
        {
            // Any other failure becomes one journal line, keeping the promise that this never
            // throws.
            _warn($"dns check not run attempt={attempt} {LogFormat.Error(probeFailure)}");
        }
        catch (OperationCanceledException)
        {
            // The phase ended while the evidence was still being read; the caller's next attempt decides
        }
        finally
        {
            // Released in finally so a failed or cancelled check does not block every later one.
            Volatile.Write(ref _probing, 0);
        }
    }
}
