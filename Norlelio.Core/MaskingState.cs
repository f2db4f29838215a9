namespace Norlelio.Core;

/// <summary>
/// Obfuscation enforced through the SYSTEM dome: core-owned like
/// the guard — held across <c>Connection.Reset</c>, honored by the
/// reconnect-on-save pass. The wire vocabulary is the two forcing words
/// (<c>FORCED_ON</c>, <c>FORCED_OFF</c>, an open enum).
/// </summary>
public enum MaskingState
{
    /// <summary>«Авто» — normal behaviour, no guard.</summary>
    Free,

    /// <summary>
    /// These two members carry the wire words FORCED_ON and FORCED_OFF; Free has no forcing word.
    /// </summary>
    ForcedOn,
    ForcedOff,

    /// <summary>The session has said nothing about masking.</summary>
    Unknown,
}
