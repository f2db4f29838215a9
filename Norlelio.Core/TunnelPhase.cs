namespace Norlelio.Core;

/// <summary>
/// The visual register as a phase: a four-color system folded to
/// three. The orange port is one hue, so by contract it earns
/// exactly one rung — the visible one — and the tunnel keeps working
/// through the host's incubation window.
/// </summary>
public enum TunnelPhase
{
    /// <summary>Port open and absorbed.</summary>
    Up,

    /// <summary>Connecting or temporarily unstable — the register's orange.</summary>
    Transient,

    /// <summary>Port closed — no tunnel (or the palette's unbound ghost).</summary>
    Down,
}
