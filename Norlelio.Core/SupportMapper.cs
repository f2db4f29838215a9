/*
 * Turns server payloads into the chat records. Status and author strings become enums, missing
 * strings become empty, and messages or attachments with nothing usable are dropped.
 */
using System;
using System.Linq;

namespace Norlelio.Core;

internal static class SupportMapper
{
    /// <summary>
    /// Any status other than "answered" or "resolved", null included, becomes Open. A message is
    /// kept when its body has non-blank text or it lists at least one attachment. The attachments
    /// are filtered later in ToMessage, so a message whose only attachments lack an Id or Name
    /// stays, with none left.
    /// </summary>
    public static SupportChat ToChat(SupportPayload payload) => new()
    {
        Version = payload.Version ?? string.Empty,
        Greeting = payload.Greeting ?? string.Empty,
        Unread = payload.Unread,
        Status = payload.Status switch
        {
            "answered" => SupportStatus.Answered,
            "resolved" => SupportStatus.Resolved,
            _ => SupportStatus.Open
        },
        Messages = payload.Messages?
                       .Where(m => !string.IsNullOrWhiteSpace(m.Body) || (m.Attachments?.Length ?? 0) > 0)
                       .Select(ToMessage).ToArray() ??
                   Array.Empty<SupportMessage>()
    };

    /// <summary>
    /// Any author string other than "operator" or "announcement", null included, maps to Client.
    /// Attachments missing an Id or a Name are skipped. A missing content type becomes empty, which
    /// makes IsImage false.
    /// </summary>
    public static SupportMessage ToMessage(SupportMessagePayload m) => new()
    {
        Id = m.Id ?? string.Empty,
        Author = m.Author switch
        {
            "operator" => SupportAuthor.Operator,
            "announcement" => SupportAuthor.Announcement,
            _ => SupportAuthor.Client
        },
        Body = m.Body,
        CreatedAt = m.CreatedAt,
        AuthorName = m.AuthorName,
        Attachments = m.Attachments?
                          .Where(a => !string.IsNullOrEmpty(a.Id) && !string.IsNullOrEmpty(a.Name))
                          .Select(a => new SupportAttachmentInfo
                          {
                              Id = a.Id!,
                              Name = a.Name!,
                              ContentType = a.ContentType ?? string.Empty,
                              Size = a.Size
                          })
                          .ToArray() ??
                      Array.Empty<SupportAttachmentInfo>()
    };
}
