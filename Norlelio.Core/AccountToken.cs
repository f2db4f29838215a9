/*
 * Checks that an account token is exactly twelve ASCII letters or digits; null and empty fail
 * before the regex runs.
 */
using System.Text.RegularExpressions;

namespace Norlelio.Core;

/// <summary>Токен учётки: 12 латинских букв и цифр.</summary>
public static partial class AccountToken
{
    public const int Length = 12;

    [GeneratedRegex("^[a-zA-Z0-9]{12}$")]
    private static partial Regex Pattern();

    public static bool IsValid(string? token)
        => !string.IsNullOrEmpty(token) && Pattern().IsMatch(token);
}
