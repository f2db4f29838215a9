using System.Text;
using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// Названия городов серверов: ключ <c>city.&lt;Slug&gt;</c> в локализации.
/// </summary>
public static class CityNames
{
    /// <summary>
    /// Переведённое название города либо, если перевода нет, исходное название.
    /// </summary>
    public static string? Of(string? city)
    {
        if (string.IsNullOrWhiteSpace(city))
        {
            return null;
        }

        var key = "city." + Slug(city);
        var resolved = L.Get(key);
        // A result equal to the key means no translation, and the trimmed original is shown.
        return resolved != key ? resolved : city.Trim();
    }

    /// <summary>
    /// Ключ города: без диакритики, в нижнем регистре, группы прочих символов
    /// заменяются одним дефисом.
    /// </summary>
    private static string Slug(string city)
    {
        var builder = new StringBuilder(city.Length);
        bool dash = false;
        // FormD splits accents from letters; the check below then drops them. Example: "São Paulo"
        // gives "sao-paulo".
        var normalized = city.Trim().Normalize(NormalizationForm.FormD);
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Non-ASCII letters count as separators, so a name made only of them gives an empty
            // slug and the key "city.".
            if (char.IsAsciiLetterOrDigit(c))
            {
                // The length check stops a leading dash. A dash is added only before the next
                // letter, so none trails. Example: " New York!" gives "new-york".
                if (dash && builder.Length > 0)
                {
                    builder.Append('-');
                }

                builder.Append(char.ToLowerInvariant(c));
                dash = false;
            }
            else
            {
                dash = true;
            }
        }

        return builder.ToString();
    }
}
