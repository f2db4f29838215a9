/*
 * Maps a one-based retry attempt number to the wait before it; attempts below one throw.
 */
namespace Norlelio.Core;

public static class RetryPolicy
{
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    /// <summary>1 s, 2 s, 4 s, … saturating at <see cref="MaxDelay"/>.</summary>
    public static TimeSpan Delay(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);
        // Clamping the shift at 62 keeps the long from overflowing; attempt 7 gives 64, cut to 60.
        var seconds = Math.Min(1L << Math.Min(attempt - 1, 62), (long) MaxDelay.TotalSeconds);
        return TimeSpan.FromSeconds(seconds);
    }
}
