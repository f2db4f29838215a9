using Norlelio.Core;

namespace SolmeDex;

/// <summary>
/// The watchdog's policy, with no clock or engine of its own: the caller says what the tunnel is,
/// how long it has been so, and whether the recovery pacer lets a recovery through now.
/// </summary>
public static class TunnelWatchdog
{
    /// <summary>
    /// How long a tunnel may stay unstable (or paused by the engine) before it is torn down and
    /// dialled again.
    /// </summary>
    public static readonly TimeSpan UnstableLimit = TimeSpan.FromMinutes(1);

    /// <summary>How long a connect or a disconnect may run before it is reported as stuck.</summary>
    public static readonly TimeSpan StuckLimit = TimeSpan.FromMinutes(2);

    public static WatchdogVerdict Decide(VpnStatus status, bool paused, TimeSpan held, bool hasError, bool recoveryAllowed)
    {
        // The engine reports a pause as Connecting; a pause that lasts is an unusable tunnel, not
        // a hung connect.
        var unusable = status == VpnStatus.Unstable || (status == VpnStatus.Connecting && paused);
        if (unusable)
            return held >= UnstableLimit && recoveryAllowed ? WatchdogVerdict.Recover : WatchdogVerdict.Nothing;
        // A banner already on screen is not raised again every tick.
        if (status is VpnStatus.Connecting or VpnStatus.Disconnecting && held >= StuckLimit && !hasError)
            return WatchdogVerdict.ReportStuck;
        return WatchdogVerdict.Nothing;
    }
}
