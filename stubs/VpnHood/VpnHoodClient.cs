// Stand-in for the VPN engine library: its client. It holds a TCP connection to the key's first server
// endpoint and the adapter of that connection; it forwards no packets.
using System.Net;
using System.Net.Sockets;
using Ga4.Trackers;
using Microsoft.Extensions.Logging;
using VpnHood.AppLib.Api.Sessions;
using VpnHood.Core.Client.Abstractions;
using VpnHood.Core.Filtering.Abstractions;
using VpnHood.Core.Proxies.Management.Abstractions;
using VpnHood.Net.Toolkit.Logging;
using VpnHood.Net.VpnAdapters.Abstractions;

namespace VpnHood.Core.Client;

public sealed class VpnHoodClientParams
{
    public ServiceOptions ServiceOptions { get; init; } = new();
    internal AccessKeyInfo AccessKey { get; init; } = null!;
}

public sealed class ServiceOptions
{
    public ProxyOptions? ProxyOptions { get; init; }
}

public sealed class ProxyOptions
{
    public ProxyMode Mode { get; init; }
}

public sealed class ClientSession
{
    public SessionInfo Info { get; init; } = new();
}

public class VpnHoodClientFactory
{
    public virtual async Task<VpnHoodClient> Create(VpnHoodClientParams clientParams, NetFilter netFilter,
        CancellationToken cancellationToken)
    {
        var tracker = CreateTracker(clientParams);
        var proxyConnector = await CreateProxyConnector(clientParams, cancellationToken).ConfigureAwait(false);
        return new VpnHoodClient(clientParams, tracker, proxyConnector);
    }

    /// <summary>The stand-in has no tracker of its own.</summary>
    protected virtual ITracker? CreateTracker(VpnHoodClientParams clientParams) => null;

    /// <summary>The stand-in has no proxies to connect through.</summary>
    protected virtual Task<IProxyConnector?> CreateProxyConnector(VpnHoodClientParams clientParams,
        CancellationToken cancellationToken) => Task.FromResult<IProxyConnector?>(null);
}

public sealed class VpnHoodClient : IDisposable
{
    private readonly VpnHoodClientParams _params;
    private readonly ITracker? _tracker;
    private readonly IProxyConnector? _proxyConnector;
    private Socket? _socket;
    private IVpnAdapter? _adapter;

    internal VpnHoodClient(VpnHoodClientParams clientParams, ITracker? tracker, IProxyConnector? proxyConnector)
    {
        _params = clientParams;
        _tracker = tracker;
        _proxyConnector = proxyConnector;
    }

    public ClientState State { get; private set; }
    public ClientSession? Session { get; private set; }

    /// <summary>
    /// Connects to the server, then starts the adapter for every address but the server's own,
    /// whose packets must not enter the tunnel that carries them.
    /// </summary>
    internal async Task Connect(IVpnAdapter adapter, CancellationToken cancellationToken)
    {
        _adapter = adapter;
        State = ClientState.Connecting;
        var server = _params.AccessKey.Endpoints[0];
        VhLogger.Log(LogLevel.Information, $"connecting server={VhLogger.Format(server)} host={_params.AccessKey.HostName} "
                                           + $"tracker={_tracker is not null} proxies={_proxyConnector is not null}");
        _socket = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        await _socket.ConnectAsync(server, cancellationToken).ConfigureAwait(false);
        Session = new ClientSession
        {
            Info = new SessionInfo { DnsConfig = new DnsConfig { IsIncludedInVpn = true, DnsServers = _params.AccessKey.DnsServers } }
        };
        await adapter.Start(new VpnAdapterOptions { IncludeNetworks = AllBut(server.Address) }, cancellationToken).ConfigureAwait(false);
        State = ClientState.Connected;
        VhLogger.Log(LogLevel.Information, $"connected dns_servers={_params.AccessKey.DnsServers.Length}");
    }

    /// <summary>The whole other family, and for the server's family each prefix that differs from it in its last bit.</summary>
    private static IPNetwork[] AllBut(IPAddress server)
    {
        var bytes = server.GetAddressBytes();
        List<IPNetwork> networks = [IPNetwork.Parse(server.AddressFamily == AddressFamily.InterNetwork ? "::/0" : "0.0.0.0/0")];
        for (var bit = 0; bit < bytes.Length * 8; bit++)
        {
            var prefix = new byte[bytes.Length];
            Array.Copy(bytes, prefix, bit / 8 + 1);
            prefix[bit / 8] = (byte)((bytes[bit / 8] ^ (0x80 >> bit % 8)) & (0xFF << (7 - bit % 8)));
            networks.Add(new IPNetwork(new IPAddress(prefix), bit + 1));
        }
        return [.. networks];
    }

    /// <summary>Stops the adapter and ends in None.</summary>
    public void Dispose()
    {
        State = ClientState.Disconnecting;
        _adapter?.Stop();
        _adapter?.Dispose();
        _adapter = null;
        _socket?.Dispose();
        Session = null;
        State = ClientState.None;
    }
}
