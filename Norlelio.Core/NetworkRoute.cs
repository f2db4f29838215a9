namespace Norlelio.Core;

public static class NetworkRoute
{
    public static NetworkPath Of(VpnStatus status) => status switch
    {
        VpnStatus.Disconnected => NetworkPath.Direct,
        VpnStatus.Connected or VpnStatus.Unstable => NetworkPath.Tunnel,
        _ => NetworkPath.Unknown
    };

    /// <summary>
    /// Следующий известный вид пути. Незнакомый статус не двигает: иначе один сбой
    /// ответа демона списал бы включённый туннель, и следующая проверка сказала бы о смене сети.
    /// Смена засчитывается, только если прежний путь был известен.
    /// </summary>
    public static (NetworkPath Path, bool Changed) Advance(VpnStatus status, NetworkPath known)
    {
        var now = Of(status);
        // An unknown status keeps the previous path and never counts as a change.
        if (now == NetworkPath.Unknown) return (known, false);
        // Known Unknown with status On gives (Tunnel, false). Known Direct with status On gives
        // (Tunnel, true).
        return (now, now != known && known != NetworkPath.Unknown);
    }
}
