namespace Norlelio.Core;

/// <summary>
/// How often a recovery of the path is allowed.
/// </summary>
public sealed class RecoveryPacer
{
    /// <summary>Gaps between recoveries, in the order they are taken.</summary>
    public static readonly IReadOnlyList<TimeSpan> Pauses = [TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10)];

    /// <summary>How long one recovery must have held a link together before the record of the bad run is dropped.</summary>
    public static readonly TimeSpan StableReset = TimeSpan.FromMinutes(10);

    private DateTimeOffset? _lastRecovery;

    /// <summary>Recoveries taken in the current run; resets when the path holds again.</summary>
    public int Recoveries { get; private set; }

    public bool Allowed(DateTimeOffset now) => WaitLeft(now) == TimeSpan.Zero;

    public TimeSpan WaitLeft(DateTimeOffset now)
    {
        // The first recovery of a run never waits.
        if (_lastRecovery is not { } last || Recoveries == 0)
        {
            return TimeSpan.Zero;
        }

        // After one recovery the gap is 2 min; after two or more it stays at the last entry, 10
        // min.
        var gap = Pauses[Math.Min(Recoveries, Pauses.Count) - 1];
        var left = last + gap - now;

        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    public void Recovered(DateTimeOffset now)
    {
        Recoveries++;
        _lastRecovery = now;
    }

    /// <summary>Called with how long the connection held together on its own.</summary>
    public void Settled(TimeSpan connectedFor)
    {
        // A shorter hold keeps the count, so the next recovery still waits the longer gap.
        if (connectedFor >= StableReset)
        {
            Reset();
        }
    }

    public void Reset()
    {
        Recoveries = 0;
        _lastRecovery = null;
    }
}
