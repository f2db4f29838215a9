namespace Norlelio.Core;

/// <summary>
/// List of accounts that have logged in on this device, most recent first.
/// Each Windows user has their own list; the first token on the
/// list is the default account.
/// </summary>
/// <remarks>
/// Android <c>AccountList</c> in <c>App/core/.../AccountList.kt</c>.
/// </remarks>
public interface IAccountList
{
    /// <summary>All tokens, most recent first.</summary>
    IReadOnlyList<string> Tokens();

    /// <summary>
    /// Move the token to the front; append if new; evict the oldest over
    /// the cap. Whitespace-only values are ignored.
    /// </summary>
    void Remember(string token);

    /// <summary>Remove the token if present.</summary>
    void Forget(string token);
}
