namespace Norlelio.Core;

/// <summary>VPN connection status.</summary>
public enum VpnStatus
{
    /// <summary>
    /// This is the default value, so an unset status reads as disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,

    /// <summary>
    /// Reachable but combat-loaded, or flapping inside the incubation window:
    /// the host shows orange WITHOUT abandoning the tunnel.
    /// </summary>
    Unstable,

    Disconnecting,
}
