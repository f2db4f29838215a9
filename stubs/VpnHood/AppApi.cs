// Stand-in for the VPN engine library: the app side's state, as the window reads it.

namespace VpnHood.AppLib.Api.App
{
    public enum AppConnectionState
    {
        None,
        Connecting,
        Connected,
        Unstable,
        Paused,
        Disconnecting,
        Disposing,
    }

    public sealed class AppState(string logPath)
    {
        public AppConnectionState ConnectionState { get; internal set; }
        public VpnHood.AppLib.Api.Sessions.SessionInfo? SessionInfo { get; internal set; }
        public VpnHood.AppLib.Api.Proxies.TcpProxyUsageReason TcpProxyUsageReason { get; internal set; }
        public ApiError? LastError { get; internal set; }

        /// <summary>Whether the engine's log (app.log) is there to copy.</summary>
        public bool LogExists => File.Exists(logPath);
    }

    /// <summary>A failure as text: its message and the name of its exception type.</summary>
    public sealed class ApiError
    {
        public string Message { get; init; } = string.Empty;
        public string? TypeName { get; init; }

        internal static ApiError From(Exception exception) =>
            new() { Message = exception.Message, TypeName = exception.GetType().Name };
    }
}

namespace VpnHood.AppLib.Api.Proxies
{
    public enum TcpProxyUsageReason
    {
        None,
        UserRequested,
        AppGroupIsOnlyAllowed,
        ServerRequested,
    }
}

namespace VpnHood.AppLib.Api.Sessions
{
    public sealed class SessionInfo
    {
        public DnsConfig? DnsConfig { get; init; }
    }

    /// <summary>The DNS servers a session sends its queries to.</summary>
    public sealed class DnsConfig
    {
        public bool IsUserSuppressed { get; init; }
        public bool IsIncludedInVpn { get; init; }
        public System.Net.IPAddress[] DnsServers { get; init; } = [];
    }
}

namespace VpnHood.AppLib.Api.SplitTunneling
{
    public sealed class SplitIpsViaDevice
    {
        public string Includes { get; set; } = string.Empty;

        /// <summary>Ranges, one a line.</summary>
        public string Excludes { get; set; } = string.Empty;
    }
}
