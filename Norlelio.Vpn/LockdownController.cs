using System.Net;
using Norlelio.Core;

namespace Norlelio.Vpn;

/// <summary>
/// Keeps the lockdown rules in force in the service: applies the stored
/// setting, answers the window's requests, retries rules that did not go
/// in, and refreshes the API addresses.
///
/// <para>All state sits behind one lock.</para>
/// </summary>
public sealed class LockdownController
{
    public static readonly TimeSpan ApiRefreshInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(10);

    private readonly ProcTransport _transport;
    private readonly ILockdownFirewall _firewall;
    private readonly IReadOnlyList<string> _apiHosts;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();

    private LockdownState _state = new();
    /// <summary>
    /// Empty until TunnelUp: before the tunnel exists, nothing counts as outside it.
    /// </summary>
    private IReadOnlyList<AddressRange> _outside = [];
    private object? _tunnelOwner;
    /// <summary>
    /// MinValue lets the first retry check pass at once.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    private bool _dirty;
    /// <summary>
    /// MinValue makes the first Tick start a refresh.
    /// </summary>
    private DateTimeOffset _nextApiRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// 0 or 1, swapped atomically so that only one refresh runs at a time.
    /// </summary>
    private int _refreshing;

    public LockdownController(
        ProcTransport transport,
        ILockdownFirewall firewall,
        IReadOnlyList<string> apiHosts,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null,
        Func<DateTimeOffset>? now = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(firewall);
        ArgumentNullException.ThrowIfNull(apiHosts);

        _transport = transport;
        _firewall = firewall;
        _apiHosts = apiHosts;
        _resolve = resolve ?? Dns.GetHostAddressesAsync;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Hostnames of the API URLs, separated by spaces or commas; URLs that
    /// do not parse are skipped.
    ///
    /// <para>Deduplicated ignoring case.</para>
    /// </summary>
    public static IReadOnlyList<string> HostsOf(string apiUrls)
    {
        List<string> hosts = [];
        hosts.AddRange((apiUrls ?? string.Empty)
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.IdnHost : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return hosts;
    }

    public bool Enabled
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _state.Enabled;
        }
    }

    /// <summary>
    /// Reloads the setting in force when the service started, then applies
    /// it: a lockdown switched on is closed at once, not only once the
    /// client next asks.
    ///
    /// <para>Nothing counts as outside the tunnel until it comes up.</para>
    /// </summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            var stored = LockdownFiles.ReadState(_transport);
            // Stored addresses are parsed again, so any that do not parse are dropped before the
            // rules use them.
            _state = stored is null ? new() : stored with { ApiAddresses = [.. Addresses(stored.ApiAddresses).Select(a => a.ToString())] };
            _outside = [];

            Info($"start enabled={_state.Enabled} api_addresses={_state.ApiAddresses.Count}");
            // Applying first lets Save write the RulesError this attempt produced.
            ApplyNow();
            Save();
        }
    }

    /// <summary>
    /// One pass: an answered request, a retry of the rules that did not go
    /// in, and — once the refresh interval is up — the API hostnames again.
    ///
    /// <para>The refresh runs on its own and is never re-entered.</para>
    /// </summary>
    public void Tick()
    {
        // The request is taken outside the lock; Serve takes the lock itself.
        var request = LockdownFiles.TryTake(_transport);
        if (request is not null)
        {
            Serve(request);
        }

        using (_gate.EnterScope())
        {
            if (_dirty && _now() >= _nextAttempt)
            {
                ApplyNow();
            }
        }

        if (_now() >= _nextApiRefresh)
        {
            // The refresh is not awaited: Tick returns while DNS is still resolving.
            RefreshApiAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Takes the ranges the tunnel routes, so the rules permit what lies
    /// outside it. A lockdown already on is closed through the new ranges
    /// here, and the API is asked again at once.
    /// </summary>
    public void TunnelUp(IEnumerable<(IPAddress address, int prefix)> included, object? owner = null)
    {
        ArgumentNullException.ThrowIfNull(included);

        // The ranges are computed before taking the lock, to keep the held section short.
        var outside = LockdownPolicy.OutsideTunnel(included);
        using (_gate.EnterScope())
        {
            // The owner is recorded so that a TunnelDown from any other owner is ignored.
            _tunnelOwner = owner;
            _outside = outside;
            Info($"tunnel up outside_ranges={outside.Count}");
            if (_state.Enabled)
            {
                ApplyNow();
            }
        }

        RefreshApiAsync(CancellationToken.None);
    }

    /// <remarks>Ignored when the owner is not the one that brought the tunnel up.</remarks>
    public void TunnelDown(object? owner = null)
    {
        using var _ = _gate.EnterScope();
        // A null owner always passes this check.
        if (owner is not null && owner != _tunnelOwner)
        {
            return;
        }

        _tunnelOwner = null;
        // The owner is cleared either way. With no outside ranges the rules already match a tunnel
        // that is down, so they are not applied again.
        if (_outside.Count == 0)
        {
            return;
        }

        _outside = [];
        Info("tunnel down — only local networks, the service and the api pass");
        if (_state.Enabled)
        {
            ApplyNow();
        }
    }

    public async Task RefreshApiAsync(CancellationToken cancellationToken)
    {
        // A second caller returns at once instead of waiting for the refresh already running.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }

        try
        {
            using (_gate.EnterScope())
            {
                // The next refresh time is set before resolving, so even a refresh that fails
                // waits a full hour before Tick starts another.
                _nextApiRefresh = _now() + ApiRefreshInterval;
            }

            List<string> found = [];
            foreach (var host in _apiHosts)
            {
                try
                {
                    using var dns = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Each host gets its own 10 s limit. For example, three hosts that all hang
                    // take about 30 s in total.
                    dns.CancelAfter(ResolveTimeout);
                    var resolved = await _resolve(host, dns.Token).ConfigureAwait(false);
                    found.AddRange(resolved.Select(a => a.ToString()));
                }
                catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException or ArgumentException)
                {
                    // One host not resolving must not leave the others out.
                    Warn($"api address not resolved host={host} {LogFormat.Error(ex)}");
                }
            }

            var addresses = Addresses(found);
            if (addresses.Count == 0)
            {
                return;    // nothing resolved: leave the set as it is rather than cutting the API off
            }

            using var _ = _gate.EnterScope();
            var sorted = addresses.Select(a => a.ToString()).ToList();
            // The comparison is in order: the same addresses in a different order count as a
            // change.
            if (sorted.SequenceEqual(_state.ApiAddresses))
            {
                // Unchanged addresses only update the time, and the rules are left untouched.
                _state = _state with { ApiResolvedUtc = _now() };
                Save();
                return;
            }

            _state = _state with { ApiAddresses = sorted, ApiResolvedUtc = _now() };
            Info($"api addresses updated count={sorted.Count}");
            Save();
            if (_state.Enabled)
            {
                ApplyNow();
            }
        }
        finally
        {
            // The flag is released on every exit path, including the early return when nothing
            // resolved.
            Volatile.Write(ref _refreshing, 0);
        }
    }

    private void Serve(LockdownRequest request)
    {
        if (request.Version != 1)
        {
            Warn($"request ignored reason=protocol_mismatch request={request.Version} service=1");
            return;
        }

        // The age is measured against SentUtc, which the window stamped with its own clock.
        var age = _now() - request.SentUtc;
        if (age > LockdownFiles.StaleRequestWindow)
        {
            Warn($"request ignored reason=stale age={LogFormat.Span(age)}");
            return;
        }

        using var _ = _gate.EnterScope();
        Info($"request enabled={request.Enabled} (was {_state.Enabled})");
        // Enabled is set before applying, so a failed apply is retried toward the requested
        // setting.
        _state = _state with { Enabled = request.Enabled };
        ApplyNow();
        Save();
    }

    /// <remarks>Only called with the gate held.</remarks>
    private void ApplyNow()
    {
        string? error;
        try
        {
            // A throwing firewall is treated like one that reports an error, so the retry path
            // still runs.
            error = _state.Enabled ? _firewall.Apply(_outside, Addresses(_state.ApiAddresses)) : _firewall.Remove();
        }
        catch (Exception ex)
        {
            error = LogFormat.Error(ex);
        }

        // The state is saved only when the error changes, so a retry every 5 s with the same error
        // does not rewrite the file.
        if (error != _state.RulesError)
        {
            _state = _state with { RulesError = error };
            Save();
        }

        if (error is null)
        {
            _dirty = false;
            Info(_state.Enabled ? $"rules installed outside_ranges={_outside.Count} api_addresses={_state.ApiAddresses.Count}" : "rules removed");
            return;
        }

        _dirty = true;
        // While dirty, Tick tries again once this time has passed.
        _nextAttempt = _now() + RetryInterval;
        AppJournal.Current.Error("lockdown", $"rules not {(_state.Enabled ? "installed" : "removed")} {error} — retry in {LogFormat.Span(RetryInterval)}");
    }

    private void Save()
    {
        try
        {
            LockdownFiles.WriteState(_transport, _state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Error("lockdown", $"state not saved {LogFormat.Error(ex)}");
        }
    }

    private static IReadOnlyList<IPAddress> Addresses(IEnumerable<string> lines)
        => LockdownPolicy.ParseApiAddresses(lines);

    private static void Info(string message) => AppJournal.Current.Info("lockdown", message);
    private static void Warn(string message) => AppJournal.Current.Warn("lockdown", message);
}
