namespace Norlelio.Core;

/// <summary>
///     Plan status word from <c>GET /api/subscription</c>. Unknown wire
///     values fold to <c>None</c> (no breaking changes).
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// This is both the default value and where unknown wire words fold.
    /// </summary>
    None,
    Active,
    Expired,
    Blocked,
}
