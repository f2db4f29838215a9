namespace Norlelio.Core;

/// <summary>
/// Принудителен ли обход для выбранного адреса. Отдельный адрес - по
/// <see cref="VpnNode.Bypass"/>; автовыбор - только если обход у всех адресов списка.
/// </summary>
public static class BypassRule
{
    /// <summary>
    /// <see cref="BypassState.ForcedOn"/>, если выбранный адрес с обходом, либо
    /// выбран автовыбор и весь непустой список с обходом.
    /// </summary>
    public static BypassState Resolve(VpnNode? selected, IReadOnlyList<VpnNode>? nodes)
    {
        // A concrete node decides by its own flag; the list is ignored.
        if (selected is { IsAuto: false })
        {
            return selected.Bypass ? BypassState.ForcedOn : BypassState.Free;
        }

        // With auto or no selection, a null or empty list gives Free, even though AllForced of an
        // empty list is true. Example: [bypass, bypass] gives ForcedOn, and [bypass, none] gives
        // Free.
        return nodes is { Count: > 0 } && AllForced(nodes)
            ? BypassState.ForcedOn
            : BypassState.Free;
    }

    /// <param name="nodes">Пустой список даёт <c>true</c>; null не допускается.</param>
    public static bool AllForced(IReadOnlyList<VpnNode>? nodes)
    {
        foreach (var node in nodes!)
        {
            if (!node.Bypass)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Автовыбор с непустым списком, в котором обход есть лишь у части адресов.
    /// </summary>
    public static bool AutoPartialForced(VpnNode? selected, IReadOnlyList<VpnNode>? nodes)
        => (selected is null || selected.IsAuto) && nodes is { Count: > 0 }
            && AnyForced(nodes) && !AllForced(nodes);

    /// <summary>
    /// An empty list gives false.
    /// </summary>
    private static bool AnyForced(IReadOnlyList<VpnNode>? nodes)
    {
        foreach (var node in nodes!)
        {
            if (node.Bypass)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Принудителен ли обход: <see cref="Resolve"/> даёт <see cref="BypassState.ForcedOn"/>.
    /// </summary>
    public static bool IsForced(VpnNode? selected, IReadOnlyList<VpnNode>? nodes)
        => Resolve(selected, nodes) == BypassState.ForcedOn;
}
