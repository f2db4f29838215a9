/*
 * Builds and reads transfer codes made of a fixed prefix followed by a valid account token; Format
 * throws on a bad token, while TryParse reports failure instead.
 */
namespace Norlelio.Core;

/// <summary>
/// Код переноса учётки: префикс и токен.
/// </summary>
public static class AccountTransferCode
{
    public const string Prefix = "NORLELIO1:";

    public static string Format(string token)
    {
        if (!AccountToken.IsValid(token))
        {
            throw new ArgumentException("Токен не в формате учётки.", nameof(token));
        }

        return Prefix + token;
    }

    //<summary>Разбор введённого кода: префикс и токен в формате учётки.</summary>
    public static bool TryParse(string? raw, out string token)
    {
        token = string.Empty;
        if (raw is null)
        {
            return false;
        }

        // Surrounding whitespace is dropped, but the prefix match is ordinal and case-sensitive,
        // so a lowercased prefix fails.
        var candidate = raw.Trim();
        if (!candidate.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var rest = candidate[Prefix.Length..];
        if (!AccountToken.IsValid(rest))
        {
            return false;
        }

        // The token is assigned only after validation, so it stays empty on every false return.
        token = rest;
        return true;
    }
}
