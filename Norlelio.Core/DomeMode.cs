namespace Norlelio.Core;

/// <summary>
/// Per-dome state shown in both Dome windows: <c>OFF</c> (grey),
/// <c>CONNECTING</c> / <c>DISCONNECTING</c> (<see cref="Unstable"/> — the
/// orange blink), <c>ON</c> (green), or the system dome held while a
/// protocol/masking switch is in flight (<see cref="Locked"/>).
/// </summary>
public enum DomeMode
{
    /// <summary>
    /// Off is the first member, so default(DomeMode) is Off and an unset dome reads as grey.
    /// </summary>
    Off,

    /// <summary>System dome: protocol switch in flight, retries off.</summary>
    Locked,

    /// <summary>Orange; the tunnel is being connected.</summary>
    Connecting,

    /// <summary>
    /// Green. Unstable is also connected but renders orange.
    /// </summary>
    On,

    /// <summary>
    /// Orange; connected but the link is loaded, rerouted, or the tunnel is
    /// flapping. Renders exactly like <see cref="Connecting"/> but
    /// stays distinct: replay and the footer label name the user's attention
    /// prompt, and the virtual Watchman collects exactly these.
    /// </summary>
    Unstable,

    /// <summary>Orange; the tunnel is being disconnected.</summary>
    Disconnecting,

    /// <summary>Grey; disconnected and the account has no access to connect.</summary>
    Unconsented,
}
