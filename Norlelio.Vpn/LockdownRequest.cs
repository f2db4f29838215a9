namespace Norlelio.Vpn;

/// <summary>
/// The window asking the service to change lockdown; the service's answer
/// is to write the same Enabled back into <see cref="LockdownState"/>.
///
/// <para>It is never believed on what it says: a request of another
/// version, or one too old, is ignored.</para>
/// </summary>
public sealed class LockdownRequest
{
    /// <summary>What the window wants lockdown to be.</summary>
    public bool Enabled { get; set; }

    /// <summary>The exchange version; any other than the service's is ignored.</summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// The request is stamped when it is created. Deserializing it replaces this with the time the
    /// window sent.
    /// </summary>
    public DateTimeOffset SentUtc { get; set; } = DateTimeOffset.UtcNow;
}
