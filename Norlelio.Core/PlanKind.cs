namespace Norlelio.Core;

/// <summary>
///     The plan-strip states:
///     - <c>Paid</c> — paid mode, the normal auto-renew strip.
///     - <c>Free</c> — free-tier mode (connect without a subscription, MCC).
///     - <c>FreeExhausted</c> — the free window ran out: the operator
///     answered <c>Free</c> while its own timer is still running, so the
///     connection froze and the strip names it honestly without the
///     pay-button chrome.
///     - <c>FreeUnmetered</c> — «Свободно»: self-provisioned node, the
///     operator deliberately runs its timer to 0; the strip says
///     «Без ограничений» instead of the frozen-counter render.
///     - <c>Loading</c> — the first <c>/api/subscription</c> answer has not come.
///     Opening a window on <c>Paid</c> here would flash the purchase button at
///     every launch for a free account, the very thing the first-launch gate
///     forbids.
/// </summary>
public enum PlanKind
{
    /// <summary>
    /// Loading is first, so default(PlanKind) is Loading rather than Paid. An unset plan therefore
    /// cannot open a window on Paid and flash the purchase button.
    /// </summary>
    Loading,
    Free,
    FreeExhausted,
    FreeUnmetered,
    Paid,
    NoAccess,
}
