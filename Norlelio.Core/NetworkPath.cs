namespace Norlelio.Core;

/// <summary>
/// ISP reachability. The closed enum vocabulary the
/// operator reads in a support packet — never a continuation of
/// <see cref="TcpStep"/>/<see cref="TlsStep"/>, whose meaning is "the node
/// answered". ISP blocking has physical parity with the null-protocol:
/// traffic never reaches the service, which is the OpenVPN plane failing
/// identically on every protocol while the SSH tunnel keeps working.
/// </summary>
public enum NetworkPath
{
    /// <summary>No reachability evidence yet (fresh window, Linux host, probes off).</summary>
    Unknown,

    /// <summary>Node answered TCP and TLS (direct or through a tunnel).</summary>
    Direct,

    /// <summary>
    /// Every IP tried, in two unrelated kinds of networks, never answered:
    /// the ISP hole — work through an SSH tunnel.
    /// </summary>
    Tunnel,
}
