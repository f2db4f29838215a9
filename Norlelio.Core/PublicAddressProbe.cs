namespace Norlelio.Core;

/// <summary>
/// Reads the egress address while a tunnel is carrying the traffic, trying again until a reply that is not
/// the direct-line address arrives.
/// </summary>
public sealed class PublicAddressProbe
{
    /// <summary>Gaps between the reads sent while a tunnel is carrying them.</summary>
    public static readonly IReadOnlyList<TimeSpan> Pauses = [TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3)];

    private readonly Func<CancellationToken, Task<string?>> _ask;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;

    public PublicAddressProbe(Func<CancellationToken, Task<string?>> ask, Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        _ask = ask;
        // The wait is injectable, so the pauses can run without real delays.
        _wait = wait ?? Task.Delay;
    }

    /// <summary>
    /// The egress address on the direct path, as last read without a tunnel.
    /// </summary>
    public string? Direct { get; private set; }

    /// <summary>The egress address on the path asked about, or null when it could not be found.</summary>
    public async Task<string?> AskAsync(bool tunneled, CancellationToken ct = default)
    {
        // Only a direct read updates Direct, and a null reply keeps the previous value.
        if (!tunneled)
        {
            var outcome = await _ask(ct).ConfigureAwait(false);
            if (outcome is not null)
            {
                Direct = outcome;
            }

            return outcome;
        }

        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var outcome = await _ask(ct).ConfigureAwait(false);
            // A reply equal to Direct means traffic has not moved into the tunnel yet. With Direct
            // still null, any reply is accepted.
            if (outcome is not null && outcome != Direct)
            {
                return outcome;
            }

            // At most four asks with pauses of 0.5, 1.5 and 3 s between them, 5 s of waiting in
            // all, then null.
            if (attempt == Pauses.Count)
            {
                return null;
            }

            await _wait(Pauses[attempt], ct).ConfigureAwait(false);
        }
    }
}
