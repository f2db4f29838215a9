/*
 * Describes one exit node for the connection menu. An empty Location marks the synthetic Auto
 * entry, which shows localized title and subtitle text instead of NodePlace output.
 */
using Norlelio.Core.L10n;

namespace Norlelio.Core;

//<summary>
//Узел сети: одна точка выхода в интернет.
//</summary>
public sealed record VpnNode
{
    public required string Name { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public NodeLoad Load { get; init; }
    public required string Location { get; init; }
    public required string AccessKey { get; init; }
    public bool Masking { get; init; }
    public bool Bypass { get; init; }

    /// <summary>
    /// Only Location decides this, so any node whose Location is empty is also treated as Auto.
    /// </summary>
    public bool IsAuto => Location.Length == 0;

    public string Title => IsAuto ? L.Get("node.auto.title") : NodePlace.Line(this);

    public string Note => IsAuto ? L.Get("node.auto.subtitle") : NodePlace.Code(this);

    //<summary>Авто-версия строки серверов: переносит ключ.</summary>
    public static VpnNode Auto(string accessKey) => new()
    {
        Name = "Авто",
        Location = string.Empty,
        AccessKey = accessKey
    };
}
