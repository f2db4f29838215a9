namespace Norlelio.Core;

/// <summary>
/// The rule that resumes the tunnel after the VPN service exits under it.
/// </summary>
public static class ServiceLossResume
{
    /// <summary>
    /// nameof keeps these equal to the exception type names, so renaming a type changes what counts
    /// as a service loss.
    /// </summary>
    public const string UnreachableErrorType = nameof(VpnServiceUnreachableException);
    public const string StoppingErrorType = nameof(ServiceStoppingException);

    /// <summary>
    /// How long to wait before each resume attempt; after the last one the state is the operator's alone.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Delays = [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    /// <summary>
    /// The wait before the next resume attempt, or <c>null</c> to give that state back to the operator.
    /// <para>
    /// The first attempt needs a service loss and <paramref name="droppedWhileUp"/>; later attempts are plain
    /// retries of our own.
    /// </para>
    /// </summary>
    public static TimeSpan? NextDelay(string? errorType, bool droppedWhileUp, bool stopAsked, int attemptsMade)
    {
        // A requested stop or a missing error type never resumes, whatever the attempt count.
        if (stopAsked || errorType is null)
        {
            return null;
        }

        // Only the first attempt is gated on a service loss that hit a running tunnel; later
        // attempts follow our own failed resumes.
        if (attemptsMade == 0 && !(IsServiceLoss(errorType) && droppedWhileUp))
        {
            return null;
        }

        // Attempts 0, 1 and 2 wait 3, 10 and 30 s; from the fourth on the state goes back to the
        // operator.
        return attemptsMade < Delays.Count ? Delays[attemptsMade] : null;
    }

    /// <summary>
    /// Whether a dropped status gets resumed, and the reason when it does not.
    /// </summary>
    public static string DropVerdict(string? errorType, bool stopAsked) =>
        NextDelay(errorType, droppedWhileUp: true, stopAsked, attemptsMade: 0).HasValue
            ? "resume=yes"
            : "resume=no reason=" + (stopAsked ? "stop_asked" : errorType is null ? "no_error" : "not_service_loss");

    private static bool IsServiceLoss(string errorType) =>
        errorType is UnreachableErrorType or StoppingErrorType;

    /// <summary>
    /// This carries the "was up" flag from Connected or Unstable through Disconnecting into
    /// Disconnected. Any connect attempt clears it, and other statuses keep it.
    /// </summary>
    public static bool DroppedWhileUp(VpnStatus previous, VpnStatus next, bool droppedWhileUp)
    {
        return next switch
        {
            VpnStatus.Disconnecting => previous is VpnStatus.Connected or VpnStatus.Unstable,
            VpnStatus.Disconnected => previous is VpnStatus.Connected or VpnStatus.Unstable
                                      || (previous == VpnStatus.Disconnecting && droppedWhileUp),
            VpnStatus.Connecting or VpnStatus.Connected => false,
            _ => droppedWhileUp
        };
    }
}
