namespace Norlelio.Core;

/// <summary>The three-state verdict of the YouTube trust indicator.</summary>
public enum YoutubeTrustState
{
    /// <summary>The TLS handshake with the cage completed: this computer accepts its certificate.</summary>
    Trusted,

    /// <summary>The cage answered with a certificate this computer does not accept.</summary>
    NotTrusted,

    /// <summary>Not reachable at all — the cage did not answer in time.</summary>
    Unreachable,
}
