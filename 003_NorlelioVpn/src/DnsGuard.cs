namespace Norlelio.Vpn;

/// <summary>
/// Only Deactivated ends the guard loop. Refusals and missing forced addresses are paced by
/// separate budgets while rising.
/// </summary>
internal enum DnsGuardOutcome
{
    // The block was raised.
    Activated,

    // The block was already active.
    AlreadyActive,

    // There were no forced addresses to block with.
    NoForcedAddresses,

    // The guard is deactivated.
    Deactivated,

    // The engine was not available.
    EngineUnavailable,

    // The filters were rejected.
    FiltersRejected,
}

public enum DnsGuardPurgeOutcome
{
    NothingToPurge,
    SkippedLiveTunnel,
    Cleaned,
    Failed,
}
