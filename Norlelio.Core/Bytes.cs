/*
 * Turns byte counts and byte-per-second rates into localized strings, using the largest binary
 * unit the value reaches. Format keeps one decimal only for gigabytes and cuts smaller units down
 * to whole numbers. FormatRate does the same but also keeps a decimal for megabytes, then wraps
 * the amount in the rate template.
 */
using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>Человекочитаемый объём и скорость.</summary>
public static class Bytes
{
    private const long KiB = 1024;
    private const long MiB = 1024 * 1024;
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Integer division drops the remainder, so 1,572,864 bytes (1.5 MiB) shows as 1 MB; zero and
    /// negative values land in the bytes branch.
    /// </summary>
    public static string Format(long value) => value switch
    {
        >= GiB => L.Format("units.size.gb", (value / (double)GiB).ToString("0.#", Localization.Culture)),
        >= MiB => L.Format("units.size.mb", value / MiB),
        >= KiB => L.Format("units.size.kb", value / KiB),
        _ => L.Format("units.size.b", value),
    };

    public static string FormatRate(long bytesPerSecond)
    {
        var culture = Localization.Culture;
        // Megabytes keep one decimal here, unlike in Format, so 1,572,864 B/s becomes "1.5" before
        // the MB template is applied.
        var amount = bytesPerSecond switch
        {
            >= GiB => L.Format("units.size.gb", (bytesPerSecond / (double)GiB).ToString("0.#", culture)),
            >= MiB => L.Format("units.size.mb", (bytesPerSecond / (double)MiB).ToString("0.#", culture)),
            >= KiB => L.Format("units.size.kb", bytesPerSecond / KiB),
            _ => L.Format("units.size.b", bytesPerSecond),
        };
        return L.Format("units.rate", amount);
    }
}
