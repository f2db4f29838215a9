namespace Norlelio.Vpn;

// Security Center summary for the Linux port. There is no native summary on
// this platform, so `SummaryAsync` always yields null.
public static class SecurityCenter
{
    /// <summary>
    /// This completes synchronously. Callers must treat null as "no summary available".
    /// </summary>
    public static Task<string?> SummaryAsync() => Task.FromResult<string?>(null);
}
