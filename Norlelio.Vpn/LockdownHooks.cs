using VpnHood.Net.VpnAdapters.Abstractions;

namespace Norlelio.Vpn;

/// <summary>
/// Lets the lockdown follow the tunnel: an engine adapter that starts tells it TunnelUp with the
/// networks the tunnel carries, and its stop tells it TunnelDown.
/// </summary>
internal static class LockdownHooks
{
    /// <summary>Without a lockdown the adapter is returned as it is.</summary>
    public static IVpnAdapter Attach(IVpnAdapter adapter, LockdownController? lockdown) =>
        lockdown is null ? adapter : new HookedAdapter(adapter, lockdown);

    /// <summary>The wrapper is the owner, so a stop takes down only the tunnel its own start brought up.</summary>
    private sealed class HookedAdapter(IVpnAdapter inner, LockdownController lockdown) : IVpnAdapter
    {
        public async Task Start(VpnAdapterOptions options, CancellationToken cancellationToken)
        {
            await inner.Start(options, cancellationToken).ConfigureAwait(false);
            lockdown.TunnelUp(options.IncludeNetworks.Select(network => (network.BaseAddress, network.PrefixLength)), this);
        }

        public void Stop()
        {
            inner.Stop();
            lockdown.TunnelDown(this);
        }

        public void Dispose() => inner.Dispose();
    }
}
