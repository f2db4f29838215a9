namespace Norlelio.Core;

/// <summary>
/// What the DNS guard does next, as <see cref="DnsGuardPolicy.NextGuardStep"/> decides:
/// raise its block (Start), lift it (Stop), or leave it as it is (None).
/// </summary>
public enum GuardStep
{
    /// <summary>
    /// This is the default value, so an unset step changes nothing.
    /// </summary>
    None,
    Start,
    Stop,
}
