namespace Norlelio.Vpn;

// Result of a lockdown firewall change.
public enum LockdownChange
{
    Done,

    RulesFailed,

    NoAnswer,

    NoAccess
}
