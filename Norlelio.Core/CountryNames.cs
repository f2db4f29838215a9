using System.Globalization;
using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// Название страны для показа узла по коду флага, что прошёл от панели. Сначала ищется пакетная
/// запись <c>country.&lt;код&gt;</c>; без неё — английское название региона, которое отдаёт платформа.
/// </summary>
public static class CountryNames
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Название страны по коду; нет пакетной записи — название региона;
    /// не знает и оно — <c>null</c>, и вызывающий код покажет сам код.</summary>
    public static string? Of(string? code)
    {
        // Anything other than exactly two characters, blank included, returns null, and the caller
        // shows the raw code.
        if (code == null || code.Length != 2) return null;

        var upper = code.ToUpperInvariant();

        var key = $"country.{code.ToLowerInvariant()}";
        // A missing entry comes back as the key itself, which the comparison below detects.
        var translated = L.Get(key);
        if (translated != key)
        {
            return translated;
        }

        try
        {
            var name = new RegionInfo(upper).EnglishName;
            // A name equal to the code itself is treated as unknown.
            if (string.IsNullOrWhiteSpace(name) || name == upper)
            {
                return null;
            }

            // Only the first letter is raised; the rest is kept as the platform gives it.
            return char.ToUpper(name[0], Russian) + name[1..];
        }
        catch (ArgumentException)
        {
            // RegionInfo throws ArgumentException for codes it doesn't know.
            return null;
        }
    }
}
