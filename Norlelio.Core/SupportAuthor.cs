namespace Norlelio.Core;

/// <summary>Who wrote a support message (two-way dialogue).</summary>
public enum SupportAuthor
{
    /// <summary>
    /// Client and Operator are dialogue replies; only Announcement is answered through the answer
    /// endpoint.
    /// </summary>
    Client,
    Operator,

    /// <summary>
    ///     The operator's own QUESTION in a yes/no choice: answered via
    ///     <c>POST /api/support/answer</c>, not as a dialogue reply.
    /// </summary>
    Announcement,
}
