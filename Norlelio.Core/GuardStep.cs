namespace Norlelio.Core;

/// <summary>
/// Hour-guard event fired once when the account crosses a limit boundary:
/// the ACTIVE window opens on the 30-minute threshold, or the account hits
/// its limit ("stop"). Android <c>AccountRepository.GuardStep</c>.
/// </summary>
public enum GuardStep
{
    /// <summary>
    /// This is the default value, so an unset step fires nothing.
    /// </summary>
    None,
    Start,
    Stop,
}
