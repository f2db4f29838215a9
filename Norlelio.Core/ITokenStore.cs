namespace Norlelio.Core;

/// <summary>
///     Stores the device token on this device (Android <c>TokenStore</c> with the
///     Windows DPAPI-backed <c>WindowsTokenStore</c>).
/// </summary>
public interface ITokenStore
{
    /// <summary>The current token, or <c>null</c> if not logged in.</summary>
    string? Read();

    /// <summary>
    ///     Store a token received from the operator's <c>POST /api/register</c>
    ///     response. Overwrites any prior value.
    /// </summary>
    void Write(string token);

    /// <summary>Forget the token (log out).</summary>
    void Clear();
}
