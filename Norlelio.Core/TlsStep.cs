namespace Norlelio.Core;

/// <summary>
/// Handshake stage this IP's connection reached before the verdict;
/// TCP stays the url-prefixed step label. The ISP signature
/// — TCP lands, TLS first read stalls (hello dropped) — is
/// <see cref="Stalled"/>: any RST-class failure is
/// <see cref="Reset"/>, everything else <see cref="Failed"/>.
/// <see cref="Skipped"/> means the probe never reached TLS.
/// </summary>
public enum TlsStep
{
    /// <summary>
    /// This is the default value, so an unset step reads as the probe never having reached TLS.
    /// </summary>
    Skipped,
    Ok,
    Stalled,
    Reset,
    Failed,
}
