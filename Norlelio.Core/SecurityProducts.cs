namespace Norlelio.Core;

/// <summary>One antivirus or firewall state, exactly as the operating system reports it.</summary>
public sealed record SecurityProduct(string Name, uint State);

public static class SecurityProducts
{
    /// <summary>
    /// A null list means the system gave no data; an empty list means no product is installed.
    /// </summary>
    public static string Summary(IReadOnlyList<SecurityProduct>? antivirus, IReadOnlyList<SecurityProduct>? firewalls) =>
        "антивирус — " + List(antivirus) + "; " +
        "сторонний файрвол — " + List(firewalls);

    private static string List(IReadOnlyList<SecurityProduct>? products)
    {
        if (products is null)
        {
            return "нет сведений";
        }

        if (products.Count == 0)
        {
            return "нет";
        }

        return string.Join(", ", products
            .GroupBy(static p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(static g =>
                g.First().Name + " (" + States(g) + ")"));
    }

    private static string States(IEnumerable<SecurityProduct> records) =>
        string.Join(" / ", records
            .GroupBy(static p => StateOf(p.State))
            .Select(static s => s.Count() > 1 ? $"{s.Key} ×{s.Count()}" : s.Key));

    /// <summary>
    /// A readable label for a product state: the provider state from bits 12–15, and whether the signatures
    /// are out of date from bits 4–7.
    /// </summary>
    public static string StateOf(uint state)
    {
        // A provider nibble outside 0–3 shows the whole raw state in hex. Example: 0x1010 has
        // provider 1 and bit-field 1, giving "вкл, базы устарели".
        string provider = (state >> 12 & 0xF) switch
        {
            0 => "выкл",
            1 => "вкл",
            2 => "приостановлен",
            3 => "срок истёк",
            _ => $"0x{state:X}"
        };

        return (state >> 4 & 0xF) == 1
            ? provider + ", базы устарели"
            : provider;
    }
}
