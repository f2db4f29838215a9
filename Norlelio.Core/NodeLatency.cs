namespace Norlelio.Core;

/// <summary>
/// Measured TCP round trip to a node's endpoint.
/// </summary>
/// <param name="Endpoint">The endpoint probed.</param>
/// <param name="Elapsed">The round trip; null if the node did not answer.</param>
/// <param name="ReachedThroughTunnel">The probe went through the tunnel.</param>
public sealed record NodeLatency(
    string Endpoint,
    TimeSpan? Elapsed,
    bool ReachedThroughTunnel = false)
{
    public bool Answered => Elapsed is not null;

    /// <summary>What to show in the dropdown: the rounded trip, «—» if no reply, «reconnect» if it went through the tunnel.</summary>
    public string Text => ReachedThroughTunnel
        ? "переподключитесь"
        : Elapsed is { } e ? $"{Math.Max(1, (int)Math.Round(e.TotalMilliseconds))} мс" : "—";
}
