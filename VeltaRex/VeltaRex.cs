using System.Threading;
using Norlelio.Core;
using VpnHood.Core.Client;
using VpnHood.Core.Client.VpnServices.Host;
using VpnHood.Net.VpnAdapters.Abstractions;
using VpnHood.Net.VpnAdapters.LinuxTun;

namespace VeltaRex;

/// <summary>
/// The engine's host embedded in one persistent service: connects on request
/// and hands the engine its adapter and client factory.
/// </summary>
public sealed class VeltaRex : IVpnServiceHandler, IDisposable
{
    private readonly VpnServiceHost _host;
    private readonly LockdownController? _lockdown;
    private readonly NorlelioClientFactory _factory = new();

    public bool IsDisposed { get; private set; }
    public VpnHoodClient? Client => _factory.LastClient;

    public VeltaRex(
        ProcTransport transport,
        string apiFolder,
        LockdownController? lockdown = null)
    {
        _lockdown = lockdown;
        _host = new VpnServiceHost(
            transport.ConfigFolder,
            transport.ConfigFolder,
            this,
            new VpnHood.Net.Quic.MsQuic.MsQuicSocketFactory(),
            new VpnHood.Core.Client.VpnServices.Abstractions.Messaging.TcpMessageListener(apiFolder));
    }

    public Task<bool> Connect(CancellationToken ct = default) =>
        _host.TryConnect(clean: false, startAutomatically: false);

    public Task Disconnect(Exception? reason = null) =>
        _host.TryDisconnect(reason);

    public VpnHoodClientFactory CreateClientFactory() => _factory;

    public IVpnAdapter CreateAdapter(VpnAdapterSettings adapterSettings, string debugData)
    {
        var settings = new LinuxVpnAdapterSettings
        {
            AdapterName = ServiceFiles.AdapterName,
            AppId = adapterSettings.AppId,
            AutoRestart = adapterSettings.AutoRestart,
            MaxPacketSendDelay = adapterSettings.MaxPacketSendDelay,
            Blocking = adapterSettings.Blocking,
            AutoDisposePackets = adapterSettings.AutoDisposePackets,
            QueueCapacity = adapterSettings.QueueCapacity
        };
        // Every adapter the engine creates is wrapped with the lockdown hooks; lockdown may be
        // null.
        return LockdownHooks.Attach(new NorlelioTunAdapter(settings), _lockdown);
    }

    public void ShowNotification(
        VpnHood.Core.Client.VpnServices.Abstractions.ConnectionInfo connectionInfo,
        CancellationToken cancellationToken)
    {
        // The host renders nothing.
    }

    public void StopNotification()
    {
        // Status only.
    }

    public void StopSelf()
    {
        // A connection ending is status, not a reason to quit: the service
        // waits for the next connect request.
        AppJournal.Current.Info(
            "tunnel", "connection ended — host waits for the next connect request");
    }

    public void Dispose()
    {
        // Idempotent: a second Dispose does nothing.
        if (IsDisposed) return;

        IsDisposed = true;
        _host.Dispose();
    }
}

/// <summary>
/// Our client factory: the library default without a tracker.
/// Also records the last client so the service loop can feed its forced DNS
/// servers to the host resolv.conf guard.
/// </summary>
internal sealed class NorlelioClientFactory : VpnHoodClientFactory
{
    private VpnHoodClient? _lastClient;
    /// <summary>
    /// Create runs on engine threads while the service loop reads this property; Volatile makes the
    /// latest reference visible to the reader.
    /// </summary>
    public VpnHoodClient? LastClient => Volatile.Read(ref _lastClient);

    public override async Task<VpnHoodClient> Create(
        VpnHoodClientParams clientParams,
        VpnHood.Core.Filtering.Abstractions.NetFilter netFilter,
        CancellationToken cancellationToken)
    {
        var client = await base.Create(clientParams, netFilter, cancellationToken).ConfigureAwait(false);
        // Each new client replaces the previous one, so only the most recent client is kept.
        Volatile.Write(ref _lastClient, client);
        return client;
    }

    /// <summary>
    /// No tracker is created, so the client reports nothing through one.
    /// </summary>
    protected override Ga4.Trackers.ITracker? CreateTracker(VpnHoodClientParams clientParams) => null;

    // A config asking for managed proxies is refused and the tunnel runs
    // without a proxy.
    protected override Task<VpnHood.Core.Proxies.Management.Abstractions.IProxyConnector?> CreateProxyConnector(
        VpnHoodClientParams clientParams, CancellationToken cancellationToken)
    {
        if (clientParams.ServiceOptions.ProxyOptions?.Mode
            == VpnHood.Core.Proxies.Management.Abstractions.ProxyMode.Managed)
        {
            AppJournal.Current.Warn(
                "tunnel", "vpn.config asks for managed proxies — not supported, running without proxies");
            // A null connector means no proxy; other proxy modes go to the base factory.
            return Task.FromResult<VpnHood.Core.Proxies.Management.Abstractions.IProxyConnector?>(null);
        }

        return base.CreateProxyConnector(clientParams, cancellationToken);
    }
}
