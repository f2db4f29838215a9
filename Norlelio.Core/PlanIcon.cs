namespace Norlelio.Core;

/// <summary>Abstract icon keys; the host maps them to its own glyphs.</summary>
public enum PlanIcon
{
    /// <summary>
    /// These are keys only; each host supplies its own glyph for every member.
    /// </summary>
    Hourglass,
    Gift,
    Empty,
    Verified,
    Blocked,
    Locked,
}
