// Stand-in for the VPN engine library: its adapters. A TUN adapter creates the interface and removes it
// again; it reads and writes no packets and installs no addresses or routes.
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using VpnHood.Net.Toolkit.Logging;

namespace VpnHood.Net.VpnAdapters.Abstractions;

public interface IVpnKillSwitch
{
}

public interface IVpnAdapter : IDisposable
{
    Task Start(VpnAdapterOptions options, CancellationToken cancellationToken);
    void Stop();
}

public sealed class VpnAdapterOptions
{
    /// <summary>What the tunnel carries.</summary>
    public IReadOnlyList<IPNetwork> IncludeNetworks { get; init; } = [];
}

public class VpnAdapterSettings
{
    public string AdapterName { get; init; } = string.Empty;
    public string? AppId { get; init; }
    public bool AutoRestart { get; init; }
    public TimeSpan MaxPacketSendDelay { get; init; }
    public bool Blocking { get; init; }
    public bool AutoDisposePackets { get; init; }
    public int QueueCapacity { get; init; }
}

public abstract class TunVpnAdapter : IVpnAdapter
{
    protected TunVpnAdapter(VpnAdapterSettings settings)
    {
        AdapterName = settings.AdapterName;
        NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
    }

    protected string AdapterName { get; }

    /// <summary>A client's adapter routes without NAT.</summary>
    protected bool UseNat => false;

    protected abstract Task AdapterAdd(CancellationToken cancellationToken);
    protected abstract void AdapterRemove();

    public async Task Start(VpnAdapterOptions options, CancellationToken cancellationToken)
    {
        await AdapterAdd(cancellationToken).ConfigureAwait(false);
        VhLogger.Log(LogLevel.Information, $"adapter started name={AdapterName} include_networks={options.IncludeNetworks.Count}");
    }

    public void Stop() => AdapterRemove();

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        Stop();
    }

    private void NetworkChange_NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        VhLogger.Log(LogLevel.Information, $"network availability changed available={e.IsAvailable}");
}
