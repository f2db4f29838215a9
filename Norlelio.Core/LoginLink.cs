namespace Norlelio.Core;

using System.Diagnostics.CodeAnalysis;

// <summary>Ссылка входа из мессенджера: <c>kupolconnect://login?c=…</c> или <c>https://kupolconnect.com/open?c=…</c>.<remarks>
// <para>Код берётся из параметра <c>c</c>; допустимы только ASCII-буквы и цифры, не длиннее <see cref="MaxCodeLength"/>.</para>
// <para>Не ссылка входа — <c>null</c>.</para></remarks></summary>
public sealed record LoginLink(string Code)
{
    public const string Scheme = "kupolconnect";
    public const string Host = "kupolconnect.com";
    public const string WebLoginUrl = $"https://{Host}/app/login";
    public const int MaxCodeLength = 64;

    /// <summary>
    /// The custom scheme needs host "login"; https needs this exact host and path /open, with a
    /// trailing slash allowed. The code is checked after unescaping, so %41 counts as A.
    /// </summary>
    public static LoginLink? Parse(string raw) =>
        Uri.TryCreate(raw, UriKind.Absolute, out var uri)
        && ((string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, "login", StringComparison.OrdinalIgnoreCase))
            || (uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.TrimEnd('/') == "/open"))
        && Query(uri.Query).GetValueOrDefault("c") is { } code
        && IsCode(code)
            ? new LoginLink(code)
            : null;

    // <summary>Без <c>..</c> и прочего, что потянется в лог или в чужой ответ.</summary>
    private static bool IsCode([NotNullWhen(true)] string? code) =>
        code is { Length: > 0 and <= MaxCodeLength } && code.All(c => char.IsAsciiLetterOrDigit(c));

    /// <summary>
    /// Keys are ordinal and not unescaped, so C= or %63= is not c. The first occurrence wins:
    /// ?c=a&amp;c=b yields a. A pair without '=' gets an empty value, which the code check rejects.
    /// </summary>
    private static Dictionary<string, string> Query(string query)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var name = eq < 0 ? pair : pair[..eq];
            var value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..]);
            pairs.TryAdd(name, value);
        }

        return pairs;
    }
}
