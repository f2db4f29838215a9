namespace Norlelio.Core;

/// <summary>
/// The verdict of the shared-map slice's bare TCP connect to the
/// selected node, written to the pane header as <c>PING N ms [LABEL]</c>
/// and to the diagnostics snapshot as two fields
/// (<c>tcp=&lt;STEP&gt;</c> plus the latency row). The same verdict the
/// support packet carries as <c>tcpStep</c>. The step travels
/// as its enum name.
/// </summary>
public enum TcpStep
{
    /// <summary>
    /// The step travels as its enum name, so renaming a member changes what the pane header,
    /// snapshot and support packet report.
    /// </summary>
    Ok,

    /// <summary>ECONNREFUSED — a node with no SSH.</summary>
    Refused,

    Timeout,
    Unreachable,

    /// <summary>Any other failure (DNS, unparsable IP, …) → GENERIC line.</summary>
    Error,

    /// <summary>RST on connect.</summary>
    Reset,
}
