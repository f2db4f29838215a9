namespace Norlelio.Core;

/// <summary>
/// What the in-flight watchdog decides for a window that reached the
/// switch (<c>WatchdogPolicy.decide</c>, ADR-44).
/// </summary>
public enum WatchdogVerdict
{
    /// <summary>Healthy or load-only — the port tells (ADR-18), stay silent.</summary>
    Nothing,

    /// <summary>Port silence: recover one protocol rung (ADR-45) and say so.</summary>
    Recover,

    /// <summary>Movement exists but the ceiling is spent — the honest exit (ADR-50).</summary>
    ReportStuck,
}
