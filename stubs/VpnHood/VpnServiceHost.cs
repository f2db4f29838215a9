// Stand-in for the VPN engine library: the service host. It runs one connection at a time from vpn.config,
// through the handler's client factory and adapter, reports it in vpn.status, and ends it when asked over
// its message listener.
using Microsoft.Extensions.Logging;
using VpnHood.AppLib.Api.App;
using VpnHood.AppLib.Api.Proxies;
using VpnHood.AppLib.Api.Sessions;
using VpnHood.Core.Client.Abstractions;
using VpnHood.Core.Client.VpnServices.Abstractions;
using VpnHood.Core.Client.VpnServices.Abstractions.Messaging;
using VpnHood.Core.Filtering.Abstractions;
using VpnHood.Net.Quic.MsQuic;
using VpnHood.Net.Toolkit.Logging;
using VpnHood.Net.VpnAdapters.Abstractions;

namespace VpnHood.Core.Client.VpnServices.Host;

public interface IVpnServiceHandler
{
    VpnHoodClientFactory CreateClientFactory();
    IVpnAdapter CreateAdapter(VpnAdapterSettings adapterSettings, string debugData);
}

public sealed class VpnServiceHost : IDisposable
{
    private readonly string _configFolder;
    private readonly IVpnServiceHandler _handler;
    private readonly TcpMessageListener _listener;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _connecting;
    private VpnHoodClient? _client;
    private VpnConfig? _config;

    /// <param name="dataFolder">The stand-in keeps no data of its own.</param>
    /// <param name="socketFactory">The stand-in opens no QUIC.</param>
    public VpnServiceHost(string configFolder, string dataFolder, IVpnServiceHandler handler,
        MsQuicSocketFactory socketFactory, TcpMessageListener messageListener)
    {
        _configFolder = configFolder;
        _handler = handler;
        _listener = messageListener;
        _listener.Start(() => TryDisconnect(null));
    }

    /// <summary>
    /// Ends a connection still running, then connects with vpn.config. A failure is reported with
    /// its exception, not thrown. The stand-in has no state to clean and no automatic start.
    /// </summary>
    public async Task<bool> TryConnect(bool clean, bool startAutomatically)
    {
        var connecting = new CancellationTokenSource();
        _connecting = connecting;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            End();
            _config = StandInJson.TryRead<VpnConfig>(Path.Combine(_configFolder, "vpn.config"))
                      ?? throw new InvalidOperationException("vpn.config is missing or unreadable.");
            Report(ClientState.Connecting);
            var clientParams = new VpnHoodClientParams
            {
                ServiceOptions = _config.ServiceOptions,
                AccessKey = AccessKeyInfo.Parse(_config.AccessKey)
            };
            _client = await _handler.CreateClientFactory().Create(clientParams, new NetFilter(), connecting.Token).ConfigureAwait(false);
            var adapter = _handler.CreateAdapter(new VpnAdapterSettings { AdapterName = _config.AdapterName, AppId = _config.AppId }, string.Empty);
            await _client.Connect(adapter, connecting.Token).ConfigureAwait(false);
            Report(ClientState.Connected, _client.Session?.Info);
            return true;
        }
        catch (Exception ex)
        {
            VhLogger.Log(LogLevel.Error, "connect failed", ex);
            End();
            // A connect that a disconnect cut short is reported by that disconnect.
            if (!connecting.IsCancellationRequested)
                Report(ClientState.None, error: ex);
            return false;
        }
        finally
        {
            Interlocked.CompareExchange(ref _connecting, null, connecting);
            _gate.Release();
        }
    }

    /// <summary>Ends the connection, or the connect under way, and reports the reason's type.</summary>
    public async Task TryDisconnect(Exception? reason)
    {
        var connecting = _connecting;
        connecting?.Cancel();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_client is null && connecting is null) return;
            End();
            Report(ClientState.None, error: reason);
            VhLogger.Log(LogLevel.Information, $"disconnected reason={reason?.GetType().Name ?? "asked"}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void End()
    {
        _client?.Dispose();
        _client = null;
    }

    private void Report(ClientState state, SessionInfo? session = null, Exception? error = null) =>
        StandInJson.Write(Path.Combine(_configFolder, "vpn.status"), new ConnectionInfo
        {
            ConfigId = _config?.Id ?? Guid.Empty,
            ClientState = state,
            SessionInfo = session,
            Error = error is null ? null : ApiError.From(error),
            TcpProxyUsageReason = state == ClientState.Connected && _config?.UseTcpProxy == true
                ? TcpProxyUsageReason.UserRequested
                : TcpProxyUsageReason.None
        });

    public void Dispose()
    {
        _connecting?.Cancel();
        End();
        _listener.Stop();
    }
}
