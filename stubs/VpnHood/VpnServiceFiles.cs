// Stand-in for the VPN engine library: the two files between the app side and the host, in the host's
// config folder. vpn.config carries a connection to the host, vpn.status the host's report back.
using VpnHood.AppLib.Api.App;
using VpnHood.AppLib.Api.Proxies;
using VpnHood.AppLib.Api.Sessions;
using VpnHood.Core.Client;
using VpnHood.Core.Client.Abstractions;

namespace VpnHood.Core.Client.VpnServices.Abstractions;

/// <summary>vpn.status</summary>
public sealed class ConnectionInfo
{
    /// <summary>The vpn.config this report is about.</summary>
    public Guid ConfigId { get; init; }

    public ClientState ClientState { get; init; }
    public SessionInfo? SessionInfo { get; init; }
    public ApiError? Error { get; init; }
    public TcpProxyUsageReason TcpProxyUsageReason { get; init; }
}

/// <summary>vpn.config</summary>
internal sealed class VpnConfig
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string AccessKey { get; init; } = string.Empty;
    public string AdapterName { get; init; } = string.Empty;
    public string? AppId { get; init; }
    public bool UseTcpProxy { get; init; }
    public ServiceOptions ServiceOptions { get; init; } = new();
}
