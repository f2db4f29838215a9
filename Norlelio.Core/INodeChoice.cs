namespace Norlelio.Core;

/// <summary>
/// Stores the node-location filter chosen on the main screen. Missing,
/// blank, and the literal "Auto" all mean <i>Auto</i>; a real
/// value is a country code (<c>DE</c>) or the marker <c>R:&lt;cc&gt;</c> for
/// a multi-country row.
/// </summary>
/// <remarks>
/// Android <c>NodeRepository.getSelectedLocation()/setSelectedLocation()</c>
/// in <c>App/core/.../NodeRepository.kt</c>. The shared-map slice reads it
/// for the ping and for loading the list behind the map.
/// </remarks>
public interface INodeChoice
{
    /// <summary>The stored location, or <c>null</c> for Auto.</summary>
    string? Read();

    /// <summary>Stores the location; <c>null</c> or blank clears it to Auto.</summary>
    void Write(string? location);
}
