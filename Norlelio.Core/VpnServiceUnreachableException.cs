namespace Norlelio.Core;

/// <summary>
/// The VPN service could not be reached.
/// </summary>
/// <remarks>
/// Its type name is what <see cref="ServiceLossResume.UnreachableErrorType"/> matches.
/// </remarks>
public sealed class VpnServiceUnreachableException : Exception
{
    public VpnServiceUnreachableException()
        : base("VPN service is unreachable.")
    {
    }
}
