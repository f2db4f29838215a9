// Stand-in for the VPN engine library: the client's states.

namespace VpnHood.Core.Client.Abstractions;

public enum ClientState
{
    None,
    Connecting,
    Connected,
    WaitingForRecovery,
    ProtectionMiddleboxDetected,
    Diagnosing,
    Disconnecting,
}
