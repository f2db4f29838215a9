// Stand-in for the VPN engine library: the device the app side runs on, and the Linux one, which hosts
// the service in this process.
using System.Runtime.InteropServices;
using VpnHood.Core.Client;
using VpnHood.Core.Client.Devices.Abstractions;
using VpnHood.Core.Client.Devices.Abstractions.UiContexts;
using VpnHood.Core.Client.VpnServices.Abstractions.Messaging;
using VpnHood.Core.Client.VpnServices.Host;
using VpnHood.Net.Quic.MsQuic;
using VpnHood.Net.VpnAdapters.Abstractions;
using VpnHood.Net.VpnAdapters.LinuxTun;

namespace VpnHood.Core.Client.Devices.Abstractions
{
    public interface IDevice : IDisposable
    {
        /// <summary>Where vpn.config, vpn.status and the host's API file are.</summary>
        string VpnServiceConfigFolder { get; }

        Task StartVpnService(CancellationToken cancellationToken);
        IMessageClient CreateMessageClient();
    }

    public sealed class DeviceUserAgentInfo
    {
        public string Platform { get; init; } = string.Empty;
        public string? Browser { get; init; }

        public static string GetChromeBrowser(bool isMobile) => isMobile ? "Chrome Mobile" : "Chrome";
    }

    public sealed class DeviceMemInfo
    {
    }

    public sealed class DeviceAppInfo
    {
    }
}

namespace VpnHood.Core.Client.Devices.Linux
{
    public sealed class LinuxDevice : IDevice
    {
        private VpnServiceHost? _host;

        /// <param name="vpnServiceConfigFolder">Null takes vpn-service under the storage folder.</param>
        public LinuxDevice(string storageFolder, string? vpnServiceConfigFolder) =>
            VpnServiceConfigFolder = vpnServiceConfigFolder ?? Path.Combine(storageFolder, "vpn-service");

        public string VpnServiceConfigFolder { get; }
        public bool IsBindProcessToVpnSupported => false;
        public string OsInfo => RuntimeInformation.OSDescription;
        public bool IsExcludeAppsSupported => false;
        public bool IsIncludeAppsSupported => false;
        public bool IsQuicSupported => false;
        public bool IsTv => false;
        public bool IsWaitingForVpnPermission => false;
        public DeviceMemInfo MemInfo { get; } = new();
        public IReadOnlyList<DeviceAppInfo> InstalledApps => [];

        /// <summary>Linux asks no permission for a VPN.</summary>
        public Task RequestVpnService(IUiContext uiContext, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.CompletedTask;

        public void BindProcessToVpn(bool value)
        {
        }

        /// <summary>The service is hosted here, in this process, and connects at once.</summary>
        public async Task StartVpnService(CancellationToken cancellationToken)
        {
            _host ??= new VpnServiceHost(VpnServiceConfigFolder, VpnServiceConfigFolder, new Handler(),
                new MsQuicSocketFactory(), new TcpMessageListener(VpnServiceConfigFolder));
            await _host.TryConnect(clean: false, startAutomatically: false).ConfigureAwait(false);
        }

        public IMessageClient CreateMessageClient() => new TcpMessageClient(VpnServiceConfigFolder);

        public void Dispose() => _host?.Dispose();

        /// <summary>The library's own client factory and a TUN adapter under the connection's adapter name.</summary>
        private sealed class Handler : IVpnServiceHandler
        {
            public VpnHoodClientFactory CreateClientFactory() => new();

            public IVpnAdapter CreateAdapter(VpnAdapterSettings adapterSettings, string debugData) =>
                new LinuxTunVpnAdapter(new LinuxVpnAdapterSettings
                {
                    AdapterName = adapterSettings.AdapterName,
                    AppId = adapterSettings.AppId
                });
        }
    }
}
