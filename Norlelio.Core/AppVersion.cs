using System.Reflection;

namespace Norlelio.Core;

/// <summary>
/// Версия приложения: та, что собрана.
/// </summary>
/// <remarks>
/// Источник - атрибут <see cref="AssemblyInformationalVersionAttribute"/>;
/// без него подставляется версия сборки.
/// </remarks>
public static class AppVersion
{
    /// <summary>
    /// <see cref="Current"/> без части после <c>+</c>.
    /// </summary>
    public static string Display => Trim(Current);

    /// <summary>
    /// The entry assembly can be null, for example under a test host. The library's own assembly is
    /// then used.
    /// </summary>
    public static string Current => Of(Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly);

    public static string Of(Assembly assembly)
    {
        if (assembly is null)
        {
            return unknown;
        }

        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Returned with any "+" suffix kept; Display removes it.
            return informational.Trim();
        }

        return assembly.GetName().Version?.ToString() ?? unknown;
    }

    private static readonly string unknown = "неизвестна";

    /// <summary>
    /// Часть версии до <c>+</c>; версия без <c>+</c> - как есть.
    /// </summary>
    public static string Trim(string version)
    {
        var metaSeparator = version.IndexOf('+');
        // "1.4.0+abc" gives "1.4.0". A "+" at index 0 leaves the string whole, so a non-empty
        // version never trims to empty.
        return metaSeparator > 0 ? version[..metaSeparator] : version;
    }
}
