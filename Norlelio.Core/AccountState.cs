namespace Norlelio.Core;

//<summary>
//Состояние учётки для главной и выбора сервера.
//</summary>
public sealed record AccountState
{
    public required SubscriptionStatus Status { get; init; }
    public AccessLevel Access { get; init; }
    public long TrialQuota { get; init; }
    public long TrialUsed { get; init; }
    public DateTimeOffset? TrialResetsAt { get; init; }
    public int SupportUnread { get; init; }
    public string PlanName { get; init; } = string.Empty;
    public string PlanCode { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
    public int MaxDevices { get; init; }
    public long TrafficTotal { get; init; }
    public string AccessKey { get; init; } = string.Empty;
    public IReadOnlyList<VpnNode> Nodes { get; set; } = [];
    public string? BypassRangesHash { get; set; }
    public bool? BypassEnabled { get; set; }

    //<summary>
    //Меню подключения: первый пункт «Авто» с ключом учётки, затем узлы.
    //При меньше чем двух узлах или без ключа меню пустое.
    //</summary>
    public IReadOnlyList<VpnNode> ConnectionOptions =>
        Nodes.Count >= 2 && AccessKey is { Length: > 0 } key
            ?
            [
                VpnNode.Auto(key),
                ..Nodes
            ]
            : [];
    /// <summary>
    /// Nodes are not required; any access above None plus a key is enough.
    /// </summary>
    public bool CanConnect => Access != AccessLevel.None && !string.IsNullOrEmpty(AccessKey);

    public bool CanPay { get; init; }
    /// <summary>
    /// Clamped at zero: quota 100 with 130 used gives 0, never -30.
    /// </summary>
    public long TrialLeft => Math.Max(0, TrialQuota - TrialUsed);
    /// <summary>
    /// A zero quota means no trial, so it never counts as exhausted.
    /// </summary>
    public bool TrialExhausted => TrialQuota > 0 && TrialLeft == 0;

    /// <summary>
    /// Rounded up: 1.2 days left shows 2; after expiry it is 0 or below.
    /// </summary>
    public int? DaysLeft => ExpiresAt is { } expires
        ? (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays)
        : null;
}
