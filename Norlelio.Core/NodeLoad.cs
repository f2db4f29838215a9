namespace Norlelio.Core;

/// <summary>
///     The operator's three-point server load vocabulary, shown only in
///     Advanced and carried in the support packet. Below the loadable
///     threshold the operator sends <c>NULL</c>.
/// </summary>
public enum NodeLoad
{
    /// <summary>
    /// No member stands for the operator's NULL, so its absence must be carried outside this enum.
    /// </summary>
    Normal,
    High,
    Down,
}
