namespace Norlelio.Core;

/// <summary>
///     Support-ticket status word from <c>GET /api/support/status</c>.
///     Unknown wire values fold to <c>Open</c> (no breaking changes).
/// </summary>
public enum SupportStatus
{
    /// <summary>
    /// This is both the default value and where unknown wire words fold.
    /// </summary>
    Open,
    Answered,
    Resolved,
}
