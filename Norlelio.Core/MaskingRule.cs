/*
 * Resolves the masking state: a known session value wins, then an explicitly picked non-AUTO
 * node's flag, then the account's node list.
 */
namespace Norlelio.Core;

public static class MaskingRule
{
    public static MaskingState Resolve(MaskingState session, VpnNode? selected, AccountState? account)
    {
        if (session != MaskingState.Unknown) return session;
        if (selected is { IsAuto: false } n) return n.Masking ? MaskingState.ForcedOn : MaskingState.Free;

        var nodes = account?.Nodes;
        // The Count check matters because All is true on an empty list; no nodes or no account
        // falls through to Free.
        if (nodes is { Count: > 0 } && nodes.All(static n => n.Masking)) return MaskingState.ForcedOn;
        return MaskingState.Free;
    }
}
