// Stand-in for the VPN engine library: types the project only names. The stand-in opens no QUIC, filters
// nothing, reports to no tracker and connects through no proxy.

namespace VpnHood.Net.Quic.MsQuic
{
    public sealed class MsQuicSocketFactory
    {
    }
}

namespace VpnHood.Core.Filtering.Abstractions
{
    public sealed class NetFilter
    {
    }
}

namespace Ga4.Trackers
{
    public interface ITracker
    {
    }
}

namespace VpnHood.Core.Proxies.Management.Abstractions
{
    public interface IProxyConnector
    {
    }

    public enum ProxyMode
    {
        None,
        Managed,
    }
}

namespace VpnHood.Net.Toolkit.Assets
{
    public sealed class FolderAssetProvider(string folder)
    {
        public string Folder { get; } = folder;
    }
}

namespace VpnHood.Core.Client.Devices.Abstractions.UiContexts
{
    public interface IUiContext
    {
    }
}
