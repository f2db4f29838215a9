namespace Norlelio.Vpn;

/// <summary>
/// Lockdown as the service keeps it, in <see cref="LockdownFiles.StateFileName"/>: the
/// setting, the API addresses the rules let through, and the error of the last attempt
/// to put the rules in place.
/// </summary>
public sealed record LockdownState
{
    public bool Enabled { get; init; }

    /// <summary>Addresses as text, in the order they resolved.</summary>
    public IReadOnlyList<string> ApiAddresses { get; init; } = [];

    /// <summary>When the API hostnames last resolved; null until they have.</summary>
    public DateTimeOffset? ApiResolvedUtc { get; init; }

    /// <summary>Null when the last apply or removal went through.</summary>
    public string? RulesError { get; init; }

    /// <summary>
    /// Follows <see cref="RulesError"/>. Written into the file with the rest, so the
    /// window reads it there.
    /// </summary>
    public bool RulesInPlace => RulesError is null;
}
