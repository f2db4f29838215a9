namespace Norlelio.Core;

/// <summary>
/// «Country, city» for a node — for the dropdown, the header, the status bar and the tray.
/// </summary>
/// <remarks>
/// Country first, then the city (<see cref="CityNames"/>), then the node's own name as it stands.
/// </remarks>
public static class NodePlace
{
    /// <summary>The country of this node, else its city — or the node's own name.</summary>
    public static string Title(VpnNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // When the country is known it takes the title and the city moves to Subtitle.
        return CountryNames.Of(node.CountryCode) ?? CityNames.Of(node.City) ?? node.Name;
    }

    /// <summary>
    /// The line under the title: the city next to the country, or the node's name.
    /// Empty if there is neither a country nor a city.
    /// </summary>
    public static string Subtitle(VpnNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        string? city = CityNames.Of(node.City);
        if (CountryNames.Of(node.CountryCode) is null)
            return city is null ? string.Empty : node.Name;

        return city ?? node.Name;
    }

    /// <summary>
    /// The node's own name when it is shown nowhere else and differs from <c>City</c>. Null if there's nothing extra.
    /// </summary>
    public static string? Code(VpnNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Null when the name already appears in the title or subtitle.
        if (Subtitle(node) == node.Name || Title(node) == node.Name) return null;
        return string.Equals(node.Name, node.City?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null : node.Name;
    }

    /// <summary>Country and city on one line via a comma — for a status bar, tray and notification; otherwise the title.</summary>
    public static string Line(VpnNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        string? country = CountryNames.Of(node.CountryCode);
        if (country is null) return Title(node);

        string? city = CityNames.Of(node.City);
        // Non-breaking spaces around the dot keep the line from wrapping at the separator.
        return city is null ? country + "\u00A0·\u00A0" + node.Name : country + ", " + city;
    }
}
