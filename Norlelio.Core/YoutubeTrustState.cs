namespace Norlelio.Core;

/// <summary>The three-state verdict of the YouTube trust indicator.</summary>
public enum YoutubeTrustState
{
    /// <summary>http 204 from generate_204, no certificate-modifying proxy.</summary>
    Trusted,

    /// <summary>Reachable, but a provider proxy vouches for the certificates.</summary>
    NotTrusted,

    /// <summary>Not reachable at all — neither endpoint answered in time.</summary>
    Unreachable,
}
