namespace Norlelio.Core;

/// <summary>Who wrote a support message (ADR-70 two-way dialogue).</summary>
public enum SupportAuthor
{
    /// <summary>
    /// Client and Operator are dialogue replies; only Announcement is answered through the answer
    /// endpoint.
    /// </summary>
    Client,
    Operator,

    /// <summary>
    ///     The operator's own QUESTION in the B4 choice (yes/no): answered via
    ///     <c>POST /api/support/answer</c>, not as a dialogue reply.
    /// </summary>
    Announcement,
}
