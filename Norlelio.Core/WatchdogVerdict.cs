namespace Norlelio.Core;

/// <summary>
/// What the in-flight watchdog decides for a window that reached the
/// switch (<c>WatchdogPolicy.decide</c>).
/// </summary>
public enum WatchdogVerdict
{
    /// <summary>Healthy or load-only — the port tells, stay silent.</summary>
    Nothing,

    /// <summary>Port silence: recover one protocol rung and say so.</summary>
    Recover,

    /// <summary>Movement exists but the ceiling is spent — the honest exit.</summary>
    ReportStuck,
}
