namespace Norlelio.Core;

/// <summary>
/// Решение о том, можно ли самостоятельно поднять туннель заново.
/// </summary>
public static class AutoReconnect
{
    /// <summary>
    /// Попытка разрешена только живым туннелем - <see cref="VpnStatus.Connected"/>
    /// или <see cref="VpnStatus.Unstable"/>.
    /// </summary>
    public static bool MayStart(VpnStatus liveTunnel)
        => liveTunnel is VpnStatus.Connected or VpnStatus.Unstable;
}
