/*
 * Records for the support chat as the app shows it. A chat holds messages, and each message holds
 * descriptions of its attachments. Derived properties answer whether the chat has any real
 * conversation and whether the next message opens a new case.
 */
using System;
using System.Collections.Generic;

namespace Norlelio.Core;

/// <summary>A file attached to a support message.</summary>
public sealed record SupportAttachmentInfo
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string ContentType { get; init; }

    public required long Size { get; init; }

    /// <summary>
    /// The prefix check ignores case, so "IMAGE/PNG" counts as an image, while an empty content
    /// type never does.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
}

public sealed record SupportMessage
{
    public required SupportAuthor Author { get; init; }

    public required string Body { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public string AuthorName { get; init; } = string.Empty;

    public IReadOnlyList<SupportAttachmentInfo> Attachments { get; init; } = Array.Empty<SupportAttachmentInfo>();

    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Only the Client author counts as mine; operator messages and announcements do not.
    /// </summary>
    public bool IsMine => Author == SupportAuthor.Client;

    public bool IsAnnouncement => Author == SupportAuthor.Announcement;
}

public sealed record SupportChat
{
    public string Greeting { get; init; } = string.Empty;

    public IReadOnlyList<SupportMessage> Messages { get; init; } = Array.Empty<SupportMessage>();

    public int Unread { get; init; }

    public SupportStatus Status { get; init; } = SupportStatus.Open;

    public string Version { get; init; } = string.Empty;

    public bool HasMessages => Messages.Count > 0;

    /// <summary>True when any message is not an announcement.</summary>
    public bool HasConversation
    {
        get
        {
            // The loop returns at the first message that is not an announcement. An empty list, or
            // one holding only announcements, gives false.
            foreach (var message in Messages)
                if (!message.IsAnnouncement)
                    return true;
            return false;
        }
    }

    /// <summary>The next message starts a new case: there is no conversation yet, or it is resolved.</summary>
    public bool NextMessageStartsCase => !HasConversation || Status == SupportStatus.Resolved;
}
