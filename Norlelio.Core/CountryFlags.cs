namespace Norlelio.Core;

/// <summary>
/// Как рисуется флаг: полосы цветами #RRGGBB; у «креста» может быть ещё <see cref="Inner"/> — цвет
/// внутренней полосы.
/// </summary>
public sealed record FlagDesign(FlagKind Kind, string[] Colors, string? Inner = null);

/// <summary>
/// Флаги стран: кольцо на заставке шагает по выбранным узлам, и на каждом — их флаг.
///
/// Флаг рисуется из полос, а не эмодзи операционки. Код страны, которого здесь нет, не рисуется
/// вовсе; на выборе узла тот же код даёт строку с его именем (<see cref="CountryNames"/>).
/// </summary>
public static class CountryFlags
{
    /// <summary>
    /// The lookup trims and ignores case, so " nl" and "NL" match. Null, empty or whitespace-only
    /// codes return null.
    /// </summary>
    public static FlagDesign? Of(string? code) =>
        code is { Length: > 0 } && Known.TryGetValue(code.Trim(), out var design) ? design : null;

    /// <summary>
    /// Any code missing from the table gets no flag at all, even if CountryNames can still name it.
    /// </summary>
    public static bool Has(string? code) => Of(code) is not null;

    /// <summary>
    /// Adding an entry here is the only way to make a country drawable. Stripe counts vary: two or
    /// three for striped kinds, two for crosses. Only NO sets Inner, so drawing code must handle
    /// Inner being null.
    /// </summary>
    private static readonly Dictionary<string, FlagDesign> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["NL"] = new(FlagKind.Horizontal, ["#AE1C28", "#FFFFFF", "#21468B"]),
            ["DE"] = new(FlagKind.Horizontal, ["#000000", "#DD0000", "#FFCE00"]),
            ["RU"] = new(FlagKind.Horizontal, ["#FFFFFF", "#0039A6", "#D52B1E"]),
            ["PL"] = new(FlagKind.Horizontal, ["#FFFFFF", "#DC143C"]),
            ["AT"] = new(FlagKind.Horizontal, ["#ED2939", "#FFFFFF", "#ED2939"]),
            ["LV"] = new(FlagKind.Horizontal, ["#9E3039", "#FFFFFF", "#9E3039"]),
            ["LT"] = new(FlagKind.Horizontal, ["#FDB913", "#006A44", "#C1272D"]),
            ["UA"] = new(FlagKind.Horizontal, ["#0057B7", "#FFDD00"]),
            ["HU"] = new(FlagKind.Horizontal, ["#CE2939", "#FFFFFF", "#477050"]),
            ["BG"] = new(FlagKind.Horizontal, ["#FFFFFF", "#00966E", "#D62612"]),
            ["EE"] = new(FlagKind.Horizontal, ["#0072CE", "#000000", "#FFFFFF"]),
            ["FR"] = new(FlagKind.Vertical, ["#002654", "#FFFFFF", "#ED2939"]),
            ["IT"] = new(FlagKind.Vertical, ["#008C45", "#F4F5F0", "#CD212A"]),
            ["BE"] = new(FlagKind.Vertical, ["#000000", "#FDDA24", "#EF3340"]),
            ["IE"] = new(FlagKind.Vertical, ["#169B62", "#FFFFFF", "#FF883E"]),
            ["RO"] = new(FlagKind.Vertical, ["#002B7F", "#FCD116", "#CE1126"]),
            ["FI"] = new(FlagKind.NordicCross, ["#FFFFFF", "#003580"]),
            ["SE"] = new(FlagKind.NordicCross, ["#006AA7", "#FECC00"]),
            ["DK"] = new(FlagKind.NordicCross, ["#C8102E", "#FFFFFF"]),
            ["CH"] = new(FlagKind.NordicCross, ["#FF0000", "#FFFFFF"]),
            ["NO"] = new(FlagKind.NordicCross, ["#BA0C2F", "#FFFFFF"], "#00205B"),
        };
}
