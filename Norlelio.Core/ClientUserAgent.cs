using System.Linq;

namespace Norlelio.Core;

/// <summary>
/// Один и тот же User-Agent на всех платформах, чтобы панель различала версии клиентов.
/// Формат без имени: <c>Vendor/Client (OS)</c> — RFC 9110.
/// </summary>
public static class ClientUserAgent
{
    public const string Product = "NorlelioConnect";

    /// <param name="os">что клиент знает о системе; пустое — строка без него</param>
    public static string For(string os) => For(os, AppVersion.Current);

    /// <param name="os">что клиент знает о системе; пустое — строка без него</param>
    /// <param name="version">версия клиента; без неё версии нет и в строке</param>
    public static string For(string os, string version)
    {
        // A null or blank version gives the bare product name with no slash.
        var client = Collapse(version) is { Length: > 0 } v ? $"{Product}/{v}" : Product;

        var flat = Flatten(os);
        return flat.Length == 0 ? client : $"{client} ({flat})";
    }

    /// <summary>
    /// Та же строка без скобок: сначала система, затем клиент.
    /// </summary>
    public static string Platform(string os) => Platform(os, AppVersion.Current);

    /// <param name="version">версия клиента; без неё версии нет и в строке</param>
    public static string Platform(string os, string version)
    {
        var client = Collapse(version) is { Length: > 0 } v ? $"{Product}/{v}" : Product;

        var flat = Flatten(os);
        // Same parts in reverse order, for example "Windows; 10.0 x64; NorlelioConnect/1.2".
        return flat.Length == 0 ? client : $"{flat}; {client}";
    }

    private static string Flatten(string os)
    {
        if (string.IsNullOrWhiteSpace(os))
        {
            return string.Empty;
        }

        // Parentheses inside the OS text become separators, so they can't break the outer pair.
        // For example, "Windows (10.0  x64)" with version 1.2 gives "NorlelioConnect/1.2 (Windows;
        // 10.0 x64)".
        var parts = os.Split(['(', ')'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Collapse)
            .Where(p => p.Length > 0);

        return string.Join("; ", parts);
    }

    private static string Collapse(string? value)
    {
        // Null or whitespace-only input becomes empty, so callers can drop the part by checking
        // length.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // Любые прогоны пробельных символов схлопываются в один пробел.
        return string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
