namespace Norlelio.Core;

/// <summary>How a country flag is drawn: as stripes in one direction, or as a Nordic cross.</summary>
public enum FlagKind
{
    /// <summary>Stripes stacked from top to bottom.</summary>
    Horizontal,

    /// <summary>Stripes side by side from left to right.</summary>
    Vertical,

    /// <summary>A cross set towards the hoist: the second colour on the first, an inner one narrower on top.</summary>
    NordicCross,
}
