namespace Norlelio.Core;

/// <summary>How a country flag image was cut to fit its 36×36 icon slot.</summary>
public enum FlagKind
{
    /// <summary>Ratio above 1.26:1 — trimmed to a 36-wide top band.</summary>
    Horizontal,

    /// <summary>Ratio below 1:1.26 — trimmed to a 36-tall left strip.</summary>
    Vertical,

    /// <summary>Near-square — fitted and centered, background side trimmed.</summary>
    NordicCross,
}
