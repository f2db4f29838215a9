using System.Diagnostics;
using Norlelio.Core;
using VpnHood.AppLib.Api.App;
using VpnHood.Core.Client.Abstractions;
using VpnHood.Net.Toolkit.Logging;

namespace Norlelio.Vpn;

// Maps the engine's and the app's connection states onto the tunnel phases the
// guard works with.
internal static class TunnelPhases
{
    /// <summary>
    /// Diagnosing counts as Down, so the guard lifts at once rather than after the grace. Any state
    /// not named here, including ones added to the engine later, reads as Transient.
    /// </summary>
    public static TunnelPhase Of(ClientState state) => state switch
    {
        ClientState.Connected => TunnelPhase.Up,
        ClientState.None or ClientState.Disconnecting or ClientState.Diagnosing => TunnelPhase.Down,
        _ => TunnelPhase.Transient
    };

    // The app's view: anything neither connected nor down reads as Transient.
    public static TunnelPhase Of(AppConnectionState state) => state switch
    {
        AppConnectionState.Connected => TunnelPhase.Up,
        AppConnectionState.None or AppConnectionState.Disconnecting => TunnelPhase.Down,
        _ => TunnelPhase.Transient
    };
}

// Logs each engine state change with how long the previous state lasted; recovery
// states are logged as warnings.
internal sealed class EngineStateJournal
{
    private readonly Stopwatch _inState = Stopwatch.StartNew();
    private ClientState _state = ClientState.None;

    public void Observe(ClientState state)
    {
        // A repeated state is neither logged nor allowed to reset the timer. Because the journal
        // starts at None, an initial None event is silent.
        if (state == _state)
            return;
        var detail = $"state={state} prev={_state} prev_for={LogFormat.Span(_inState.Elapsed)}";
        if (state is ClientState.WaitingForRecovery or ClientState.ProtectionMiddleboxDetected)
            AppJournal.Current.Warn("engine", detail);
        else
            AppJournal.Current.Info("engine", detail);
        _state = state;
        _inState.Restart();
    }
}
