namespace Norlelio.Core;

/// <summary>
/// Thrown when the VPN service is stopping.
/// </summary>
/// <remarks>
/// Its type name is what <see cref="ServiceLossResume.StoppingErrorType"/> matches.
/// </remarks>
public sealed class ServiceStoppingException : Exception
{
    /// <summary>
    /// ServiceLossResume matches this type by its nameof name, so a rename moves that rule with it.
    /// </summary>
    public ServiceStoppingException()
        : base("VPN service is stopping.")
    {
    }
}
